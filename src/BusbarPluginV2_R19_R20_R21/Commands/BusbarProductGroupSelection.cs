/*
 * Runs when a product-group ribbon button is clicked. It reads the clicked button's text, finds
 * the matching group among the loaded product groups, and makes that group active. Next it shows
 * or hides the initially hidden Design and Draw items, depending on whether the session history
 * holds combinations for that group. It then filters the created-combinations combo box to that
 * group and asks the project context to refresh the create-combination button. The panel and combo
 * steps take the group name from the match, so a missing group stops everything after a warning,
 * and any exception fails the command through an error dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.UI;
using System;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Commands
{
    /// <summary>
    /// Tüm ürün grubu buton komutlarının ortak base sınıfı.
    /// Aktif butonun metninden ürün grubunu bulur ve arayüzü bu gruba göre günceller.
    /// </summary>
    public abstract class BusbarProductGroupSelectionBase : ExternalCommandBase
    {
        /// <summary>
        /// Returns null for every input, so the product-group buttons run no precondition check of
        /// their own.
        /// </summary>
        protected override string Validate(ExternalCommandData commandData) => null;

        protected override Result OnExecute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                string groupName = ActiveButton?.ButtonTextClear;
                // Emniyet: ButtonTextClear boşsa ButtonText ile dene
                if (string.IsNullOrEmpty(groupName)) groupName = ActiveButton?.ButtonText;

                // With neither the cleaned nor the raw text available no group can be matched, so
                // the command warns and returns Cancelled rather than Failed.
                if (string.IsNullOrEmpty(groupName))
                {
                    VELVERENDialog.ShowWarning("Could not determine the product group from the ribbon button.", "VELVEREN Busbar Plugin");
                    return Result.Cancelled;
                }

                var groups = PluginDataStore.MainProductGroups;
                // An exact, case-sensitive name match wins; the prefix search below runs only when
                // no group has exactly this name.
                var matchedGroup = groups.FirstOrDefault(g => g.ProductGroupName == groupName);

                if (matchedGroup == null)
                {
                    // The prefix fallback takes the first group in store order whose name starts
                    // with the button text, so a text of "KX" picks whichever of "KXII" or "KXIII"
                    // comes first when no group is named exactly "KX". Groups with a null name are
                    // skipped.
                    matchedGroup = groups.FirstOrDefault(g => g.ProductGroupName != null && g.ProductGroupName.StartsWith(groupName));
                }

                if (matchedGroup != null)
                {
                    // 1. Aktif ürün grubu context'ini güncelle
                    ActiveProductGroupContext.SetActiveGroup(matchedGroup);
                    // 2. Design ve Draw panellerini ürün grubuna göre güncelle
                    UpdateDesignAndDrawPanel(matchedGroup.ProductGroupName);
                    // 3. Combinations combobox'unu ürün grubuna göre filtrele
                    FilterCombinationsComboBox(matchedGroup.ProductGroupName);
                    // 4. Busbar Objeleri butonu combobox'a göre açılıp/kapatılsın (her zaman)
                    ActiveProjectContext.RefreshCreateCombinationButton();

                    return Result.Succeeded;
                }
                else
                {
                    // The text was read but matches no loaded group, so the user is warned and
                    // nothing in the ribbon or context changes.
                    VELVERENDialog.ShowWarning($"Product group '{groupName}' was not found in the database.", "VELVEREN Busbar Plugin");
                    return Result.Cancelled;
                }
            }
            catch (Exception ex)
            {
                // The last argument is a fixed code passed with every exception caught here, so
                // all failures of this command report under the same code.
                VELVERENDialog.ShowErrorWithReport(
                    ex,
                    "An error occurred while selecting the product group.",
                    "Product Group Selection Error",
                    "User clicked product group selection button",
                    null,
                    "BBP-NULL-002"
                );
                return Result.Failed;
            }
        }

        /// <summary>
        /// Works on items whose stored Visible flag is false: they are shown once the chosen group
        /// has at least one combination in the session history and hidden again when it has none.
        /// Items stored as visible are never touched. The flags read come from the stored interface
        /// definitions, not from the live ribbon.
        /// </summary>
        private static void UpdateDesignAndDrawPanel(string productGroupName)
        {
            // For example, with history entries for "CCR" only, choosing "CCR" reveals these items
            // and choosing "KD" hides them again.
            bool hasHistoryEntries = CombinationSession.History.Any(e => e.ProductGroupName == productGroupName);

            var panels = PluginDataStore.InterfacePanels;
            foreach (var panel in panels)
            {
                if (!panel.Visible)
                    UIContext.SetPanelVisible(panel, hasHistoryEntries);
            }

            var buttons = PluginDataStore.InterfaceButtons;
            foreach (var button in buttons)
            {
                // Buttons with a parent id are left alone, as are buttons whose stored Visible is
                // not false.
                if (!button.ButtonsParentId.HasValue && button.Visible == false)
                    UIContext.SetButtonVisible(button, hasHistoryEntries);
            }
        }

        /// <summary>
        /// Shows only the combo members whose combination belongs to the chosen group, makes the
        /// last such member in map order current, and records its entry as the session's last
        /// selection. With no matching member the whole combo box is hidden. Nothing happens if the
        /// combo box was never registered.
        /// </summary>
        private static void FilterCombinationsComboBox(string productGroupName)
        {
            if (!UIContext.ActiveComboBoxes.TryGetValue("createdBusbarCombinations_btn", out var combo))
                return;

            ComboBoxMember lastVisibleMember = null;

            foreach (var kvp in CreateBusbarCombination.ComboMemberMap)
            {
                // Members are cached by map key. On a cache miss the combo's items are scanned for
                // one whose text equals the entry's sanitized display text, and the hit is stored
                // so later calls skip the scan.
                if (!CreateBusbarCombination.ComboMemberObjects.TryGetValue(kvp.Key, out var member))
                {
                    string sanitized = CreateBusbarCombination.SanitizeComboText(kvp.Value.ToString());
                    foreach (ComboBoxMember m in combo.GetItems())
                    {
                        if (m.ItemText == sanitized)
                        {
                            member = m;
                            CreateBusbarCombination.ComboMemberObjects[kvp.Key] = m;
                            break;
                        }
                    }
                }
                // An entry with no member on the ribbon is skipped, so it takes part in neither
                // visibility nor selection.
                if (member == null) continue;

                bool matches = kvp.Value.ProductGroupName == productGroupName;
                member.Visible = matches;
                if (matches)
                    lastVisibleMember = member;
            }

            if (lastVisibleMember != null)
            {
                combo.Current = lastVisibleMember;
                // The member's Name is used as a key into the map. If it is not a key there, the
                // combo still changes its current item, but LastSelected keeps its old value.
                if (CreateBusbarCombination.ComboMemberMap.TryGetValue(lastVisibleMember.Name, out var entry))
                    CombinationSession.LastSelected = entry;
                combo.Visible = true;
            }
            else
            {
                combo.Visible = false;
            }
        }
    }

    // Gerçek grup butonları (her biri ayrı bir sınıf)
    [Transaction(TransactionMode.Manual)] [Regeneration(RegenerationOption.Manual)] public class BusbarProductGroupSelection : BusbarProductGroupSelectionBase { }
    /// <summary>
    /// These subclasses add nothing. Each distinct type lets one ribbon button bind its own command
    /// class, while the shared base decides the group from the button text, not from the class.
    /// </summary>
    [Transaction(TransactionMode.Manual)] [Regeneration(RegenerationOption.Manual)] public class BusbarProductGroupSelectionKXII : BusbarProductGroupSelectionBase { }
    [Transaction(TransactionMode.Manual)] [Regeneration(RegenerationOption.Manual)] public class BusbarProductGroupSelectionKXIII : BusbarProductGroupSelectionBase { }
    [Transaction(TransactionMode.Manual)] [Regeneration(RegenerationOption.Manual)] public class BusbarProductGroupSelectionCCR : BusbarProductGroupSelectionBase { }
    [Transaction(TransactionMode.Manual)] [Regeneration(RegenerationOption.Manual)] public class BusbarProductGroupSelectionCCRII : BusbarProductGroupSelectionBase { }
    [Transaction(TransactionMode.Manual)] [Regeneration(RegenerationOption.Manual)] public class BusbarProductGroupSelectionKD : BusbarProductGroupSelectionBase { }
    [Transaction(TransactionMode.Manual)] [Regeneration(RegenerationOption.Manual)] public class BusbarProductGroupSelectionKDIII : BusbarProductGroupSelectionBase { }
    [Transaction(TransactionMode.Manual)] [Regeneration(RegenerationOption.Manual)] public class BusbarProductGroupSelectionKOII : BusbarProductGroupSelectionBase { }
}
