/*
 * Builds the plugin's Revit ribbon from the records in PluginDataStore and registers each created
 * panel, button and combo box in UIContext dictionaries keyed by name. CreateUI walks active
 * panels in SortIndex order, then each panel's root items; items flagged as stacked are buffered
 * in three parallel lists and placed in groups of two or three, and an open group is placed early
 * when an unstacked item, a split button or the end of the panel arrives. Children of pulldown
 * buttons, split buttons and combo boxes are the records whose ButtonsParentId equals the parent's
 * Id. Items that must start hidden are collected in two static lists, which HideStartupHiddenItems
 * applies and empties once the ribbon is built. AddMissingAuthorityButtons later adds permitted
 * root push buttons that are not yet registered.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Data;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Models;
using BusbarPluginV2_R19_R20_R21.Models.Enums;
using BusbarPluginV2_R19_R20_R21.Services;
using BusbarPluginV2_R19_R20_R21.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BusbarPluginV2_R19_R20_R21.Structures
{
    /// <summary>
    /// Instances hold the UIControlledApplication used to create tabs and panels; the static
    /// members share the two startup-hidden lists with InitialVisible.
    /// </summary>
    public class RibbonManager
    {
        private readonly UIControlledApplication _app;

        // Items flagged "Hidden at Startup". They keep their real Hidden value in the store;
        // once the ribbon has been built they are hidden (see HideStartupHiddenItems).
        private static readonly List<BusbarInterfacePanel> _panelsHiddenAfterStartup = new List<BusbarInterfacePanel>();
        private static readonly List<BusbarInterface> _buttonsHiddenAfterStartup = new List<BusbarInterface>();


        public RibbonManager(UIControlledApplication application)
        {
            _app = application;
        }

        /// <summary>
        /// Any exception stops the remaining panels from being built and shows an error report,
        /// while items already added stay on the ribbon.
        /// </summary>
        public void CreateUI()
        {
            try
            {
                // 1. Create Tab
                string tabName = PluginDataStore.CurrentPluginInfo?.TabName ?? "VELVEREN Busbar V2";
                try { _app.CreateRibbonTab(tabName); } catch { /* Tab exists is fine */ }

                // 2. Process Panels
                var panelsToCreate = PluginDataStore.InterfacePanels
                    .Where(p => p.Status == 1)
                    .OrderBy(x => x.SortIndex).ToList();

                // A panel whose TabId matches no tab record is placed on the default tab.
                foreach (var uiPanel in panelsToCreate)
                {
                    // Resolve real Tab
                    string targetTabName = PluginDataStore.InterfaceTabInfos
                        .FirstOrDefault(t => t.Id == uiPanel.TabId)?.Name ?? tabName;
                    if (targetTabName != tabName)
                        try { _app.CreateRibbonTab(targetTabName); } catch { /* Tab exists is fine */ }

                    // Reuses a panel of the same name already on the target tab rather than
                    // creating a second one.
                    RibbonPanel panel = _app.GetRibbonPanels(targetTabName)
                        .FirstOrDefault(p => p.Name == uiPanel.Name)
                        ?? _app.CreateRibbonPanel(targetTabName, uiPanel.Name);

                    // Set visible whatever the record says, because hiding is deferred until after
                    // startup.
                    panel.Visible = true;

                    // Queue panels that must not be shown after Revit startup. They are created
                    // right away so buttons can be added, but hidden once the ribbon is built
                    // (see HideStartupHiddenItems).
                    if (!uiPanel.Visible)
                        _panelsHiddenAfterStartup.Add(uiPanel);

                    // The first panel registered under a name keeps the entry, so two records with
                    // the same name share one UIContext panel.
                    if (!Core.UIContext.ActivePanels.ContainsKey(uiPanel.Name))
                        Core.UIContext.ActivePanels.Add(uiPanel.Name, panel);

                    // 3. Collect root-level items (Type 1) for THIS panel
                    var allItems = PluginDataStore.InterfaceButtons
                        .Where(b => b.PanelId == uiPanel.Id
                            && b.Status.ToString() == "1"
                            && !b.ButtonsParentId.HasValue)
                        .OrderBy(b => b.SortIndex).ToList();

                    // These three lists stay index-aligned: entry i of each describes the same
                    // item, and FlushStackedItems pairs them by index.
                    var stackedData = new List<RibbonItemData>();
                    var stackedNames = new List<string>();
                    var stackedInterfaces = new List<BusbarInterface>();

                    // Unauthorized items are not created at all; AddMissingAuthorityButtons can
                    // add such push buttons later.
                    foreach (var uiItem in allItems)
                    {
                        // --- VISIBILITY CHECK ---
                        // Check if this specific tool is allowed for the current user
                        if (!UIContext.IsAuthorityButtonAllowed(uiItem)) continue;

                        // Flags are compared by their string form, so any stored value whose text
                        // is "1" counts as set.
                        bool wasStacked = uiItem.IsStackedItem.ToString() == "1";

                        switch (uiItem.ButtonConstructor)
                        {
                            // A. PUSH BUTTONS
                            case UI_RibbonItemType.PushButtonData:
                                var btnData = CreatePushButtonData(uiItem, wasStacked);

                                if (wasStacked)
                                {
                                    stackedData.Add(btnData);
                                    stackedNames.Add(uiItem.ButtonName);
                                    stackedInterfaces.Add(uiItem);
                                    // The group size is taken from the item just added: a labeled
                                    // item followed by an icon-only one gives Count 2, which
                                    // reaches the limit 2 and places both as a two-item stack,
                                    // while three labeled items are placed together when the third
                                    // arrives.
                                    int stackLimit = uiItem.IconOnly == true ? 2 : 3;
                                    if (stackedData.Count >= stackLimit)
                                    {
                                        FlushStackedItems(panel, stackedData, stackedNames, stackedInterfaces);
                                        // The separator after a full stack follows the flag of the
                                        // item that completed it.
                                        if (uiItem.HasSeperatorAfter.ToString() == "1") panel.AddSeparator();
                                    }
                                }
                                else
                                {
                                    // An unstacked item first places any open group of one or two
                                    // items, adding the separator flagged on the last buffered
                                    // item, so order on the panel follows SortIndex.
                                    FlushAndSeparate(panel, stackedData, stackedNames, stackedInterfaces);

                                    var item = panel.AddItem(btnData);
                                    item.Enabled = uiItem.Enable.ToString() == "1";
                                    // InitialVisible can return true for a hidden item and queue
                                    // it to be hidden after startup.
                                    item.Visible = InitialVisible(uiItem);
                                    ApplyVideoTooltip(item, uiItem);
                                    // The first item registered under a name keeps the entry;
                                    // later items with the same name are created but not
                                    // registered.
                                    if (!UIContext.ActiveButtons.ContainsKey(uiItem.ButtonName))
                                        UIContext.ActiveButtons.Add(uiItem.ButtonName, item);

                                    if (uiItem.HasSeperatorAfter.ToString() == "1") panel.AddSeparator();
                                }
                                break;

                            // B. PULL DOWN BUTTONS
                            case UI_RibbonItemType.PulldownButtonData:
                                // A pulldown has no command; its children are added after it is
                                // placed, here by PopulateChildItems or, when stacked, in
                                // FlushStackedItems.
                                var groupBtnData = new PulldownButtonData(uiItem.ButtonName, GetSafeText(uiItem.ButtonText));
                                ApplyHelpAndTooltips(groupBtnData, uiItem);
                                ApplyImages(groupBtnData, uiItem, wasStacked);

                                if (wasStacked)
                                {
                                    stackedData.Add(groupBtnData);
                                    stackedNames.Add(uiItem.ButtonName);
                                    stackedInterfaces.Add(uiItem);
                                    int stackLimit = uiItem.IconOnly == true ? 2 : 3;
                                    if (stackedData.Count >= stackLimit)
                                    {
                                        FlushStackedItems(panel, stackedData, stackedNames, stackedInterfaces);
                                        if (uiItem.HasSeperatorAfter.ToString() == "1") panel.AddSeparator();
                                    }
                                }
                                else
                                {
                                    FlushAndSeparate(panel, stackedData, stackedNames, stackedInterfaces);

                                    var groupBtn = panel.AddItem(groupBtnData) as PulldownButton;
                                    groupBtn.Enabled = uiItem.Enable.ToString() == "1";
                                    groupBtn.Visible = InitialVisible(uiItem);
                                    ApplyVideoTooltip(groupBtn, uiItem);

                                    if (!UIContext.ActiveButtons.ContainsKey(uiItem.ButtonName))
                                        UIContext.ActiveButtons.Add(uiItem.ButtonName, groupBtn);

                                    PopulateChildItems(groupBtn, uiItem.Id);

                                    if (uiItem.HasSeperatorAfter.ToString() == "1") panel.AddSeparator();
                                }
                                break;

                            // C. SPLIT BUTTONS
                            case UI_RibbonItemType.SplitButtonData:
                                // Split buttons are never stacked: any open group is placed first,
                                // the stacked flag is ignored, and images use the unstacked sizes
                                // without tooltips or help.
                                FlushAndSeparate(panel, stackedData, stackedNames, stackedInterfaces);

                                var splitBtnData = new SplitButtonData(uiItem.ButtonName, GetSafeText(uiItem.ButtonText));
                                ApplyImages(splitBtnData, uiItem, false);

                                var splitBtn = panel.AddItem(splitBtnData) as SplitButton;
                                splitBtn.Enabled = uiItem.Enable.ToString() == "1";
                                splitBtn.Visible = InitialVisible(uiItem);
                                ApplyVideoTooltip(splitBtn, uiItem);

                                if (!UIContext.ActiveButtons.ContainsKey(uiItem.ButtonName))
                                    UIContext.ActiveButtons.Add(uiItem.ButtonName, splitBtn);

                                // SplitButton derives from PulldownButton in the Revit API, so the
                                // same child-population routine fills it.
                                PopulateChildItems(splitBtn, uiItem.Id);

                                if (uiItem.HasSeperatorAfter.ToString() == "1") panel.AddSeparator();
                                break;

                            // D. COMBO BOXES
                            case UI_RibbonItemType.ComboBoxData:
                                // Combo boxes get no images; their members are the child records
                                // of this item.
                                var comboData = new ComboBoxData(uiItem.ButtonName);
                                ApplyHelpAndTooltips(comboData, uiItem);

                                if (wasStacked)
                                {
                                    stackedData.Add(comboData);
                                    stackedNames.Add(uiItem.ButtonName);
                                    stackedInterfaces.Add(uiItem);
                                    int stackLimit = uiItem.IconOnly == true ? 2 : 3;
                                    if (stackedData.Count >= stackLimit)
                                    {
                                        FlushStackedItems(panel, stackedData, stackedNames, stackedInterfaces);
                                        if (uiItem.HasSeperatorAfter.ToString() == "1") panel.AddSeparator();
                                    }
                                }
                                else
                                {
                                    FlushAndSeparate(panel, stackedData, stackedNames, stackedInterfaces);

                                    var combo = panel.AddItem(comboData) as ComboBox;
                                    combo.Enabled = uiItem.Enable.ToString() == "1";
                                    // The raw Visible value is used instead of InitialVisible, so
                                    // a hidden combo box is never queued and stays hidden even
                                    // when its panel is startup-hidden.
                                    combo.Visible = uiItem.Visible ?? true;

                                    PopulateComboBoxItems(combo, uiItem.Id);

                                    if (!UIContext.ActiveComboBoxes.ContainsKey(uiItem.ButtonName))
                                        UIContext.ActiveComboBoxes.Add(uiItem.ButtonName, combo);

                                    if (uiItem.HasSeperatorAfter.ToString() == "1") panel.AddSeparator();
                                }
                                break;
                        }
                    }

                    // Places any group still open at the end of the panel, so it is not carried
                    // into the next panel's items.
                    FlushAndSeparate(panel, stackedData, stackedNames, stackedInterfaces);

                    // Banner spacer: a panel with a banner but no items gets a small
                    // placeholder button so the panel is not empty.
                    if (!string.IsNullOrWhiteSpace(uiPanel.BannerImageUrl) && allItems.Count == 0)
                    {
                        // allItems counts records before the authority check, so a banner panel
                        // whose items are all unauthorized gets no spacer and stays empty.
                        try
                        {
                            // The panel Id in the name keeps each spacer's name distinct across
                            // panels; clicking it runs NoOpCommand.
                            var spacerData = new PushButtonData(
                                "VELVEREN_BannerSpacer_" + uiPanel.Id,
                                "VELVEREN",
                                typeof(RibbonManager).Assembly.Location,
                                typeof(BusbarPluginV2_R19_R20_R21.Commands.NoOpCommand).FullName);
                            panel.AddItem(spacerData);
                        }
                        catch { /* never break the ribbon on a spacer failure */ }
                    }
                }

                // 3b. Colors + banners
                RibbonColorizer.ColorizePanels(PluginDataStore.InterfacePanels);
                RibbonBanner.ApplyBanners(PluginDataStore.InterfacePanels);

                // 4. Icon-only toggle: buttons flagged IconOnly render WITHOUT a label.
                RibbonIconOnly.Apply(PluginDataStore.InterfaceButtons);

                // 5. Initial Update (Swap Menus, Hide unauthorized buttons)
                UIContext.RefreshLoginLogoutButtons();
            }
            catch (Exception ex)
            {
                // The error report is tagged with this method and code so it can be told apart
                // from the one raised by AddMissingAuthorityButtons.
                VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "UI Creation Error", "RibbonManager.CreateUI", null, "BBP-UI-002");
            }
        }


        /// <summary>
        /// Scans active root records in SortIndex order and adds only permitted push buttons whose
        /// names are not registered yet and whose panel is registered in UIContext; others are
        /// skipped. New buttons are appended to the end of their panel, use unstacked image sizes,
        /// and take the raw Visible value, so nothing is queued for hiding.
        /// </summary>
        public static void AddMissingAuthorityButtons()
        {
            try
            {
                // Find root-level push buttons that exist in DB but not in UI
                var dbRootButtons = PluginDataStore.InterfaceButtons
                    .Where(b => b.Status.ToString() == "1" && !b.ButtonsParentId.HasValue)
                    .OrderBy(b => b.SortIndex).ToList();

                foreach (var uiItem in dbRootButtons)
                {
                    if (UIContext.ActiveButtons.ContainsKey(uiItem.ButtonName)) continue;
                    if (!UIContext.IsAuthorityButtonAllowed(uiItem)) continue;

                    // Only handle push buttons here (the ones authority buttons create)
                    if (uiItem.ButtonConstructor != UI_RibbonItemType.PushButtonData) continue;

                    var panel = PluginDataStore.InterfacePanels.FirstOrDefault(p => p.Id == uiItem.PanelId);
                    if (panel != null && UIContext.ActivePanels.TryGetValue(panel.Name, out RibbonPanel ribbonPanel))
                    {
                        var btnData = CreatePushButtonData(uiItem);
                        var item = ribbonPanel.AddItem(btnData);
                        item.Enabled = uiItem.Enable.ToString() == "1";
                        item.Visible = uiItem.Visible ?? true;
                        ApplyVideoTooltip(item, uiItem);
                        // The ContainsKey check at the top of the loop already excluded registered
                        // names, so Add is used directly here.
                        UIContext.ActiveButtons.Add(uiItem.ButtonName, item);
                    }
                }

                // Run after the additions so the new buttons also go through the login/logout and
                // authority update.
                UIContext.RefreshLoginLogoutButtons();
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowErrorWithReport(ex, ex.Message, "UI Update Error", "RibbonManager.AddMissingAuthorityButtons", null, "BBP-UI-002");
            }
        }

        // Items kept back by the "Hidden at Startup" flag are hidden once the ribbon
        // has been built, so they are not visible when Revit starts.
        public static void HideStartupHiddenItems()
        {
            try
            {
                // Buttons are hidden before their panels; both go through UIContext by record.
                foreach (var btn in _buttonsHiddenAfterStartup)
                    UIContext.SetButtonVisible(btn, false);

                foreach (var panel in _panelsHiddenAfterStartup)
                    UIContext.SetPanelVisible(panel, false);
            }
            catch
            {
                // Best effort: a failure here must never break the plugin startup.
            }
            finally
            {
                // Clearing in finally empties both queues even after a failure, so a second call
                // does nothing and items are not hidden again on a later build.
                _buttonsHiddenAfterStartup.Clear();
                _panelsHiddenAfterStartup.Clear();
            }
        }

        // Visibility for an item created at Revit startup. A hidden root item is created hidden,
        // unless its panel is hidden by the startup flag: then it is created visible and queued
        // to be hidden once the ribbon is built.
        private static bool InitialVisible(BusbarInterface uiItem)
        {
            // A null Visible counts as visible, and child items always get their raw value. Trace:
            // Visible false, PanelId 7, panel 7 queued → item queued, returns true; panel 8 not
            // queued → returns false. This relies on CreateUI queuing the panel before its items
            // are created.
            bool visible = uiItem.Visible ?? true;
            if (visible || uiItem.ButtonsParentId != null) return visible;

            bool ownerPanelHidden = _panelsHiddenAfterStartup.Any(
                p => p.Id == uiItem.PanelId);

            if (!ownerPanelHidden)
            {
                return visible;
            }

            _buttonsHiddenAfterStartup.Add(uiItem);
            return true;
        }


        /// <summary>
        /// ButtonCs holds a class name relative to the Commands namespace under App's namespace: "
        /// Foo " becomes that namespace followed by ".Commands.Foo", while an empty or whitespace
        /// value falls back to NoOpCommand. The command is looked up in this assembly, whose path
        /// is passed as the assembly location.
        /// </summary>
        private static PushButtonData CreatePushButtonData(dynamic uiItem, bool isStacked = false)
        {
            string baseNamespace = typeof(App).Namespace;
            string cmdFullName = (uiItem.ButtonCs as string)?.Trim();
            cmdFullName = string.IsNullOrEmpty(cmdFullName) ? typeof(NoOpCommand).FullName : baseNamespace + ".Commands." + cmdFullName;

            var btnData = new PushButtonData(uiItem.ButtonName, GetSafeText(uiItem.ButtonText),
                typeof(RibbonManager).Assembly.Location, cmdFullName);

            ApplyHelpAndTooltips(btnData, uiItem);
            ApplyImages(btnData, uiItem, isStacked);

            return btnData;
        }

        // Assigns a video tooltip to a ribbon item when the interface record carries a
        // tooltip video path.
        private static void ApplyVideoTooltip(RibbonItem item, BusbarInterface uiItem)
        {
            // Without a video path the item is left unchanged.
            if (item == null || uiItem == null) return;
            if (string.IsNullOrWhiteSpace(uiItem.TooltipVideoPath)) return;

            // A blank long description or a null tooltip is replaced with a single space; the
            // title comes from ButtonTextClear rather than ButtonText.
            var longDesc = !string.IsNullOrWhiteSpace(uiItem.LongDescription)
                ? uiItem.LongDescription
                : " ";

            RibbonUIHelpers.AddLazyVideoToolTip(item, uiItem.ButtonTextClear,
                uiItem.ToolTip ?? " ", longDesc, uiItem.TooltipVideoPath);
        }

        /// <summary>
        /// Only non-empty values are assigned, so the item keeps its defaults when a field is null
        /// or empty.
        /// </summary>
        private static void ApplyHelpAndTooltips(RibbonItemData btnData, dynamic uiItem)
        {
            if (uiItem.ToolTip != null && !string.IsNullOrEmpty(uiItem.ToolTip))
                btnData.ToolTip = uiItem.ToolTip;

            if (uiItem.LongDescription != null && !string.IsNullOrEmpty(uiItem.LongDescription))
                btnData.LongDescription = uiItem.LongDescription;

            if (uiItem.ContextualHelpUrl != null && !string.IsNullOrEmpty(uiItem.ContextualHelpUrl))
            {
                // The contextual help is created as a CHM file type using the stored URL as its
                // path.
                ContextualHelp ch = new ContextualHelp(ContextualHelpType.ChmFile, uiItem.ContextualHelpUrl);
                btnData.SetContextualHelp(ch);
            }
        }

        private static void ApplyImages(ButtonData itemData, dynamic uiItem, bool isStacked)
        {
            // Button images are built by the theme service (small and large image);
            // icon-only buttons get their own image sizes.
            bool iconOnly = uiItem.IconOnly == true;

            if (!string.IsNullOrEmpty((string)uiItem.ButtonPicture))
            {
                // Item1 is the small image and Item2 the large one; a null entry leaves the
                // existing image in place.
                var sets = RibbonThemeService.BuildImages((string)uiItem.ButtonPicture, isStacked, iconOnly);
                if (sets.Item1 != null) itemData.Image = sets.Item1;
                if (sets.Item2 != null) itemData.LargeImage = sets.Item2;
            }

            // The tooltip image is loaded from the stored URL whenever TooltipPicture is
            // non-empty.
            if (!string.IsNullOrEmpty((string)uiItem.TooltipPicture))
                itemData.ToolTipImage = ImageHelper.LoadTooltipImageFromUrl(uiItem.TooltipPicture);
        }

        private void FlushAndSeparate(RibbonPanel panel, List<RibbonItemData> stackedData, List<string> stackedNames, List<BusbarInterface> stackedInterfaces)
        {
            // The separator flag is read before flushing because FlushStackedItems clears the
            // lists it is read from.
            bool hasSeparator = stackedInterfaces.Count > 0 && stackedInterfaces[stackedInterfaces.Count - 1].HasSeperatorAfter?.ToString() == "1";
            FlushStackedItems(panel, stackedData, stackedNames, stackedInterfaces);
            if (hasSeparator) panel.AddSeparator();
        }

        private void FlushStackedItems(RibbonPanel panel, List<RibbonItemData> stackedData, List<string> stackedNames, List<Models.BusbarInterface> stackedInterfaces)
        {
            // An empty group adds nothing, so callers may flush at any time.
            if (stackedData.Count == 0) return;

            IList<RibbonItem> stackedItems = null;

            // AddStackedItems takes two or three items; a single leftover is added as an ordinary
            // item. Groups are capped at three by CreateUI, so no other count arrives here.
            if (stackedData.Count == 3)
                stackedItems = panel.AddStackedItems(stackedData[0], stackedData[1], stackedData[2]);
            else if (stackedData.Count == 2)
                stackedItems = panel.AddStackedItems(stackedData[0], stackedData[1]);
            else if (stackedData.Count == 1)
                stackedItems = new List<RibbonItem> { panel.AddItem(stackedData[0]) };

            if (stackedItems != null)
            {
                for (int i = 0; i < stackedItems.Count; i++)
                {
                    var item = stackedItems[i];
                    // The returned items are matched to the records by position, so item i is
                    // configured from record i of the buffered group.
                    var iface = stackedInterfaces[i];

                    item.Enabled = iface.Enable.ToString() == "1";
                    // Combo boxes use the raw Visible value; all other stacked items go through
                    // InitialVisible and may be queued.
                    item.Visible = (item is ComboBox) ? (iface.Visible ?? true) : InitialVisible(iface);
                    ApplyVideoTooltip(item, iface);

                    // A stacked pulldown is registered as a button and then gets its children.
                    if (item is PulldownButton sbtn)
                    {
                        if (!UIContext.ActiveButtons.ContainsKey(stackedNames[i]))
                            UIContext.ActiveButtons.Add(stackedNames[i], item);
                        PopulateChildItems(sbtn, iface.Id);
                    }
                    else if (item is ComboBox scb)
                    {
                        PopulateComboBoxItems(scb, iface.Id);
                        if (!UIContext.ActiveComboBoxes.ContainsKey(stackedNames[i]))
                            UIContext.ActiveComboBoxes.Add(stackedNames[i], scb);
                    }
                    else
                    {
                        if (!UIContext.ActiveButtons.ContainsKey(stackedNames[i]))
                            UIContext.ActiveButtons.Add(stackedNames[i], item);
                    }
                }
            }

            // All three lists are cleared together to keep them aligned for the next group.
            stackedData.Clear();
            stackedNames.Clear();
            stackedInterfaces.Clear();
        }

        /// <summary>
        /// Every active child becomes a push button whatever its stored type, in SortIndex order.
        /// Children skip the authority check and InitialVisible, and their visibility is never set
        /// here.
        /// </summary>
        private void PopulateChildItems(PulldownButton groupBtn, int parentId)
        {
            var children = PluginDataStore.InterfaceButtons
                .Where(b => b.ButtonsParentId == parentId && b.Status.ToString() == "1")
                .OrderBy(b => b.SortIndex).ToList();

            foreach (var child in children)
            {
                // Children use the unstacked image sizes because isStacked defaults to false.
                var btnData = CreatePushButtonData(child);
                var subButton = groupBtn.AddPushButton(btnData);
                subButton.Enabled = child.Enable.ToString() == "1";
                ApplyVideoTooltip(subButton, child);
                if (!UIContext.ActiveButtons.ContainsKey(child.ButtonName))
                    UIContext.ActiveButtons.Add(child.ButtonName, subButton);
            }
        }

        private void PopulateComboBoxItems(ComboBox comboBox, int parentId)
        {
            // Members are the active child records in SortIndex order; they are not registered in
            // UIContext.
            var comboItems = PluginDataStore.InterfaceButtons
                .Where(b => b.ButtonsParentId == parentId && b.Status.ToString() == "1")
                .OrderBy(b => b.SortIndex).ToList();

            foreach (var itm in comboItems)
            {
                ComboBoxMemberData mData = new ComboBoxMemberData(itm.ButtonName, GetSafeText(itm.ButtonText));
                if (!string.IsNullOrEmpty(itm.ToolTip)) mData.ToolTip = itm.ToolTip;
                // Member icons are loaded at 16x16 from the themed form of the picture URL.
                if (!string.IsNullOrEmpty(itm.ButtonPicture))
                    mData.Image = ImageHelper.LoadImageFromUrl(Core.ThemeContext.ToThemedIconUrl(itm.ButtonPicture), 16, 16);
                comboBox.AddItem(mData);
            }
        }

        private static string GetSafeText(string input)
        {
            // Null and empty text both become an empty string.
            if (string.IsNullOrEmpty(input)) return string.Empty;

            // 1. Basic Decoding: Convert literal "\r\n" back to actual newlines
            string text = input.Replace(@"\r\n", Environment.NewLine);

            // 2. Clean versions
            string currentVer = string.IsNullOrEmpty(VersionService.CurrentVersion) ? "N/A" : VersionService.CurrentVersion;
            // A missing version is shown as "N/A" in either token.
            string latestVer = string.IsNullOrEmpty(PluginDataStore.CurrentPluginInfo?.AssemblyVersion) ? "N/A" : PluginDataStore.CurrentPluginInfo.AssemblyVersion;

            // 3. Standard Token Replacement
            if (text.Contains("{CURRENT_VERSION}"))
                text = text.Replace("{CURRENT_VERSION}", currentVer);

            // Trace: "v{LATEST_VERSION}" with an AssemblyVersion of 2.1 gives "v2.1"; with no
            // plugin info it gives "vN/A".
            if (text.Contains("{LATEST_VERSION}"))
                text = text.Replace("{LATEST_VERSION}", latestVer);

            // 4. Labeling for Version Buttons
            // (Adds "Current Version : X" only if they are default placeholders)
            string trimmedText = text.Trim();
            // Only a text that is exactly the label, after trimming and ignoring case, is replaced
            // as a whole: " current version " with version 2.0 becomes "Current Version : 2.0",
            // while "Current Version now" is kept as it is.
            if (trimmedText.Equals("Current Version", StringComparison.OrdinalIgnoreCase))
            {
                text = "Current Version : " + currentVer;
            }
            else if (trimmedText.Equals("Latest Version", StringComparison.OrdinalIgnoreCase))
            {
                text = "Latest Version : " + latestVer;
            }

            // The returned text keeps the surrounding whitespace unless one of the two labels
            // replaced it.
            return text;
        }
    }
}
