/*
 * Writes the Tap-off Box form's pending slot choices and edited distances onto the selected busway
 * feeder. CommitFeederBindings first checks window positions, then snapshots the pending bindings,
 * the feeder, the group name and the dirty customizable distances on the WPF thread, and queues a
 * Revit operation. That operation, inside one transaction, writes the distances, loads and
 * activates each chosen family type, and sets it into the feeder's ElementId slot parameter. A
 * collected failure, a refused write or a failed commit rolls the whole transaction back. The
 * outcome returns to the window through Dispatcher.Invoke, which closes the form on success or
 * shows an error report.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using BusbarPluginV2_R27;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.UI;
using BusbarPluginV2_R27.Services;
using RevitElement = Autodesk.Revit.DB.Element;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// WPF window for selecting Tap-off Box (TOB) product families.
    /// Displays the TOB library in a grouped tree and binds the chosen products
    /// to the slots of a busway feeder.
    /// </summary>
    public partial class TapOfBoxForm : Window
    {
        /// <summary>
        /// Shared HTTP client for downloading product preview images from remote URLs.
        /// Uses a 10-second timeout to avoid hanging the UI when images are slow to respond.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Cached outer size of a TOB family in feet; IsLoaded and LoadFailed tell a family not yet
        /// read apart from one that could not be read.
        /// </summary>
        private class TobDimensions
        {
            public bool IsLoaded;      // family has been loaded at least once (result cached)
            public bool LoadFailed;    // no type in the family could be read
            public double WidthFt;
            public double HeightFt;
            public double DepthFt;
        }

        /// <summary>
        /// Pairs a distance with the TextBox that edits it, so one object links a cell to its
        /// value.
        /// </summary>
        private class ToggleCellContext
        {
            public DistanceParam Param { get; set; }
            public System.Windows.Controls.TextBox Box { get; set; }
        }

        /// <summary>
        /// One slot on the feeder: the feeder parameter named by ParameterName, the product
        /// currently bound to it, its offset from the left in feet, and whether it sits on the back
        /// side.
        /// </summary>
        private class BoxSlot
        {
            public string ParameterName { get; set; }
            public Parameter Parameter { get; set; }
            public BusbarPluginProduct ExistingProduct { get; set; }
            public double PositionFromLeftFt { get; set; }
            public bool IsBack { get; set; }
        }

        private class GripContext
        {
            public BoxSlot Slot { get; set; }
            public bool IsRightEdge { get; set; }
        }

        /// <summary>
        /// One P distance, such as PA or PB, for the front or the back, in feet; IsDirty marks a
        /// value the commit must write.
        /// </summary>
        private class DistanceParam
        {
            public string Letter { get; set; }
            public bool IsBack { get; set; }
            public double DefaultValueFt { get; set; }
            public double CurrentValueFt { get; set; }
            public bool IsDirty { get; set; }
            public Parameter SpecialEditionParam { get; set; }   // Integer
            public Parameter CustomValueParam { get; set; }      // Double

            /// <summary>
            /// Writable only when both parameters exist, are not read-only, and are an Integer flag
            /// plus a Double length, which is the form that commit writes (flag 1, then the
            /// length).
            /// </summary>
            public bool IsCustomizable =>
                SpecialEditionParam != null && CustomValueParam != null
                && SpecialEditionParam.IsReadOnly == false && CustomValueParam.IsReadOnly == false
                && SpecialEditionParam.StorageType == StorageType.Integer
                && CustomValueParam.StorageType == StorageType.Double;

            public bool IsEditing { get; set; }
        }

        private void CommitFeederBindings()
        {
            // When validation fails, the label explains the problem and nothing is queued for
            // Revit.
            if (!AreWindowPositionsValid())
            {
                feederInfoLabel.Text = "Window positions must remain inside the feeder. Check the PA/PB distances.";
                return;
            }
            // Each pending slot is matched case-insensitively to a known slot's Parameter; with no
            // match Param stays null and the name is looked up on the feeder later.
            var bindings = _pendingBindings.Select(kv =>
            {
                var b = _boxSlots.FirstOrDefault(s =>
                    string.Equals(s.ParameterName, kv.Key, StringComparison.OrdinalIgnoreCase));
                return new { SlotName = kv.Key, Product = kv.Value, Param = b?.Parameter };
            }).ToList();
            // Copied into locals so the queued callback does not read form fields that may change
            // before it runs.
            var feeder = _selectedFeeder;
            string groupName = _activeGroup?.ProductGroupName ?? string.Empty;
            // Snapshot on the WPF thread; Revit reads only plain local values.
            var distanceDirty = _distanceParams.Where(d => d.IsDirty && d.IsCustomizable).Select(d =>
                new { Label = "P" + d.Letter + (d.IsBack ? " Back" : string.Empty),
                      NewValueFt = d.CurrentValueFt,
                      SpecialEditionParam = d.SpecialEditionParam,
                      CustomValueParam = d.CustomValueParam }).ToList();

            // The callback runs later in Revit's context and uses only the values captured above.
            EnqueueRevitOperation(app =>
            {
                try
                {
                    var doc = app.ActiveUIDocument?.Document;
                    if (doc == null) return;
                    // The feeder may have been deleted, or the active document switched, since it
                    // was selected; the throw goes to the outer catch and its error dialog.
                    if (feeder == null || !feeder.IsValidObject || !feeder.Document.Equals(doc))
                        throw new InvalidOperationException(
                            "The feeder is no longer available in the active document. Select it again.");

                    int applied = 0, failed = 0;
                    var failures = new List<string>();
                    // One transaction covers all distance writes and slot bindings, so a partial
                    // result is never committed.
                    using (var tw = new Transaction(doc, "VELVEREN - Place TOB on Feeder"))
                    {
                        tw.Start();
                        try
                        {
                            // Each distance has its own try, so one failed write is recorded with
                            // its label and the rest are still tried and reported together.
                            foreach (var dp in distanceDirty)
                            {
                                try
                                {
                                    // The flag is set only when it is not already 1 and the length
                                    // only when it differs by more than 1e-9 ft; a Set that
                                    // returns false becomes an exception caught below.
                                    if (dp.SpecialEditionParam != null && !dp.SpecialEditionParam.IsReadOnly
                                        && dp.SpecialEditionParam.StorageType == StorageType.Integer
                                        && dp.SpecialEditionParam.AsInteger() != 1
                                        && !dp.SpecialEditionParam.Set(1))
                                        throw new InvalidOperationException("Cannot enable the custom distance.");
                                    if (dp.CustomValueParam != null && !dp.CustomValueParam.IsReadOnly
                                        && dp.CustomValueParam.StorageType == StorageType.Double
                                        && Math.Abs(dp.CustomValueParam.AsDouble() - dp.NewValueFt) > 1e-9
                                        && !dp.CustomValueParam.Set(dp.NewValueFt))
                                        throw new InvalidOperationException("Cannot set the custom distance.");
                                }
                                catch (Exception ex)
                                {
                                    failures.Add("" + dp.Label + ": distance write failed (" + ex.Message + ")");
                                    failed++;
                                }
                            }

                            foreach (var b in bindings)
                            {
                                // Uses the family name from the resolver, or the product name when
                                // it returns null.
                                string familyName = FamilyFileResolver.ResolveFamilyName(b.Product) ?? b.Product.ProductName;
                                string symbolName = b.Product.ProductSymbolName;
                                var symbol = RevitHelper.LoadFamilySymbol(doc, familyName, symbolName, groupName);
                                if (symbol == null)
                                {
                                    failures.Add($"{b.SlotName}: type '{symbolName}' in family '{familyName}' could not be loaded");
                                    failed++;
                                    continue;
                                }
                                // Inactive types are activated before they are assigned to the
                                // slot.
                                if (!symbol.IsActive) symbol.Activate();
                                var parameter = b.Param ?? feeder.LookupParameter(b.SlotName);
                                // The slot must be a writable ElementId parameter; otherwise it is
                                // recorded as a failure and the next binding is tried.
                                if (parameter == null || parameter.IsReadOnly
                                    || parameter.StorageType != StorageType.ElementId)
                                {
                                    failures.Add(b.SlotName + ": parameter unavailable or read-only on feeder");
                                    failed++;
                                    continue;
                                }
                                // Set is skipped when the slot already holds this type; a refused
                                // Set throws at once instead of being collected.
                                if (parameter.AsElementId() != symbol.Id && !parameter.Set(symbol.Id))
                                    throw new InvalidOperationException("Cannot bind the selected box type to " + b.SlotName);
                                applied++;
                            }
                            // Any collected failure aborts the commit: the joined list becomes the
                            // exception message, the catch below rolls back, and the outer catch
                            // reports it.
                            if (failed > 0)
                                throw new InvalidOperationException(string.Join("\n", failures));
                            // Regenerated inside the transaction so the model reflects the new
                            // bindings before commit.
                            doc.Regenerate();
                            if (tw.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit could not commit the feeder changes.");
                        }
                        catch
                        {
                            // Rolls back only a started, not yet rolled back transaction, then
                            // rethrows to the outer handler.
                            if (tw.HasStarted() && tw.GetStatus() != TransactionStatus.RolledBack) tw.RollBack();
                            throw;
                        }
                    }

                    // UI work is marshalled back to the window's Dispatcher because this code runs
                    // in Revit's context.
                    Dispatcher.Invoke(() =>
                    {
                        if (failed > 0)
                            VELVERENDialog.ShowWarning(
                                $"Slot bindings applied: {applied}\nFailed: {failed}\n - " +
                                string.Join("\n - ", failures.Take(8)) + (failures.Count > 8 ? "\n - ..." : ""),
                                "Place Tap-Off Box");
                        Close();
                    });
                }
                catch (Exception ex)
                {
                    // Reports the error on the UI thread with its context and code, and leaves the
                    // window open.
                    Dispatcher.Invoke(() => VELVERENDialog.ShowErrorWithReport(ex,
                        "An error occurred while binding Tap-Off Boxes to the feeder.",
                        "Place Tap-Off Box Error", "CommitFeederBindings path", null, "BBP-UI-002"));
                }
            });
        }
    }
}
