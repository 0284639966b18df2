/*
 * Handles picking a plug-in feeder: it checks the element, turns its writable ElementId parameters
 * whose names contain "Box" into slots, and links any family symbol already assigned to an active
 * product. It then places each slot along the feeder from length, window-count and distance
 * parameters, and draws two slot rows around a feeder body bar. ApplyPickedFeeder is the entry
 * point. It clears the shared form state (_boxSlots, _pendingBindings, _activeSlot,
 * _distanceParams and the side-override flags) before DetectFeederSideOverride and
 * ResolveFeederGeometry fill it again, and only then calls RenderBoxSlotList. Parameter reads
 * return 0 or an empty string when a parameter is missing, of the wrong storage type, or throws,
 * so bad data leaves zeros rather than exceptions.
 */
using BusbarPluginV2_R27.Data;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Models;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.ElectricalAnalysis;
using Autodesk.Revit.UI;
using System.Text.RegularExpressions;
using Grid = System.Windows.Controls.Grid;

namespace BusbarPluginV2_R27.UI
{
    public partial class TapOfBoxForm : Window
    {
        /// <summary>
        /// Passing null clears the current selection. A non-null element goes through
        /// product-group, slot and window checks, and each failing check hides the slots card,
        /// drops _selectedFeeder and shows the reason in feederInfoLabel.
        /// </summary>
        private void ApplyPickedFeeder(Element el)
        {
            // A rejected non-null element returns here before any state is cleared, so the
            // previously picked feeder and its slots stay in place.
            if (el != null && !IsWindowedFeeder(el))
            {

                feederInfoLabel.Text = "Select a windowed plug-in feeder (symmetric, asymmetric or One Way Notr).";
                return;
            }

            // Slots, pending bindings, the active slot and distance parameters from the previous
            // feeder are cleared before any later early return, so a rejected pick never leaves
            // old slots bound to the new element.
            _selectedFeeder = el;
            _boxSlots.Clear();
            _pendingBindings.Clear();
            _activeSlot = null;
            _distanceParams.Clear();
            UpdateFixButton();


            // The side flags are reset before the null check, so clearing the selection also
            // removes any one-way override.
            _feederHasSideOverride = false;
            _feederRightSideOverride = false;
            if (el == null)
            {
                feederInfoLabel.Text = "No feeder selected.";
                feederSlotsCard.Visibility = Visibility.Collapsed;
                _selectedFeeder = null;
                UpdateCreateButton();   
                return;
            }

            DetectFeederSideOverride(el);

            string picked = ReadStringParam(el, "G_ProductGroup");
            string active = _activeGroup?.ProductGroupName ?? string.Empty;
            // The group check only runs when both names are non-blank; a feeder without
            // G_ProductGroup, or no active group, passes through.
            if (!string.IsNullOrWhiteSpace(active)
                && !string.IsNullOrWhiteSpace(picked)
                && !string.Equals(picked, active, StringComparison.OrdinalIgnoreCase))
            {
                feederInfoLabel.Text =
                    $"Wrong product group — picked feeder is {picked}, " +
                    $"active is {active}. Switch the ribbon to {picked} " +
                    $"and re-pick, or pick a feeder from the {active} family.";
                feederSlotsCard.Visibility = Visibility.Collapsed;
                _selectedFeeder = null;
                UpdateCreateButton();
                return;
            }
            Document doc = el.Document;
            // A parameter becomes a slot only if its name contains "Box" (any case), it stores an
            // ElementId and it is writable. Slots are created in the element's own parameter order
            // and sorted afterwards.
            foreach (Parameter p in el.Parameters)
            {
                string name = p?.Definition?.Name ?? string.Empty;
                if (string.IsNullOrEmpty(name)) continue;
                if (name.IndexOf("Box", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (p.StorageType != StorageType.ElementId) continue;
                if (p.IsReadOnly) continue;

                var slot = new BoxSlot { ParameterName = name, Parameter = p };
                try
                {
                    // An existing assignment is matched to a product with Status 1 whose product
                    // name or resolved family name equals the symbol's family name. Any exception
                    // is swallowed, so the slot is still added, just without ExistingProduct.
                    ElementId eventId = p.AsElementId();
                    if (eventId != null && eventId != ElementId.InvalidElementId)
                    {
                        FamilySymbol existingSym = doc.GetElement(eventId) as FamilySymbol;
                        if (existingSym != null)
                        {
                            string fam = existingSym.FamilyName;
                            var matched = PluginDataStore.Products?.FirstOrDefault(prod =>
                                prod != null &&
                                prod.Status == 1 &&
                                (string.Equals(prod.ProductName, fam, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(FamilyFileResolver.ResolveFamilyName(prod), fam, StringComparison.OrdinalIgnoreCase)));
                            slot.ExistingProduct = matched?.WithSymbolName(existingSym.Name);
                        }
                    }
                }
                catch { }

                _boxSlots.Add(slot);
            }
            // Natural sort: each run of digits is left-padded to six characters, so "Box_2"
            // becomes "Box_000002" and sorts before "Box_10" ("Box_000010"). Plain ordinal order
            // would put "Box_10" first.
            _boxSlots = _boxSlots
                .OrderBy(s => System.Text.RegularExpressions.Regex.Replace(
                    s.ParameterName, @"\d+",
                    m => m.Value.PadLeft(6, '0')), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // No qualifying parameters at all means the element is not a feeder with box slots,
            // for example a plain busbar segment.
            if (_boxSlots.Count == 0)
            {
                feederInfoLabel.Text =
                    "Selected VELVEREN product has no Box parameters — pick a plug-in feeder, not a busbar segment.";
                feederSlotsCard.Visibility = Visibility.Collapsed;
                _selectedFeeder = null;
                UpdateCreateButton();
                return;
            }
            // ResolveFeederGeometry can trim _boxSlots to the window count or clear it when that
            // count is zero, so the list is checked again after it.
            ResolveFeederGeometry(el);

            if (_boxSlots.Count == 0)
            {
                feederInfoLabel.Text =
                    "This feeder has no active windows. Set its Number Of Window " +
                    "parameter before selecting it.";
                feederSlotsCard.Visibility = Visibility.Collapsed;
                _selectedFeeder = null;
                UpdateCreateButton();
                return;
            }

            feederInfoLabel.Text = string.Empty;
            RenderBoxSlotList();
            feederSlotsCard.Visibility = Visibility.Visible;
            feederSlotsTab.IsEnabled = true;
            feederSlotsTab.IsChecked = true;
            UpdateCreateButton();

            // Product dimensions are loaded only for slots that already had a matching product,
            // and only after the list has been rendered.
            foreach (var slot in _boxSlots)
            {
                if (slot.ExistingProduct != null)
                    EnsureTobDimensionsLoaded(slot.ExistingProduct);
            }
        }

        /// <summary>
        /// Returns an empty string, never null, when the element or parameter is missing, the
        /// parameter is not string-typed, or the lookup throws.
        /// </summary>
        private static string ReadStringParam(Autodesk.Revit.DB.Element el, string name)
        {
            try
            {
                Parameter p = el?.LookupParameter(name);
                if (p == null || p.StorageType != StorageType.String) return string.Empty;
                return p.AsString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Only feeders whose text mentions "One Way" or "Notr" get an override. The text is built
        /// from "KX Direction(D)", the symbol's family name and G_ProductName, and falls back to
        /// the element name when all three are blank.
        /// </summary>
        private void DetectFeederSideOverride(Element el)
        {
            _feederHasSideOverride = false;
            _feederRightSideOverride = false;
            if (el == null) return;

            string symFam = (el as FamilyInstance)?.Symbol?.FamilyName ?? string.Empty;
            string pn = ReadStringParam(el, "G_ProductName") ?? string.Empty;
            string haystack = (ReadStringParam(el, "KX Direction(D)") + " " + symFam + " " + pn).Trim();
            if (haystack.Length == 0) haystack = SafeElementName(el);

            bool oneWay = haystack.IndexOf("One Way", StringComparison.OrdinalIgnoreCase) >= 0
                                || haystack.IndexOf("Notr", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!oneWay) return;

            
            // Removes "Right Box" or "Left Box" phrases so they do not count as side words. For
            // example, "One Way Right" sets a right override, while "One Way Right Left" matches
            // both sides, is treated as mixed and sets nothing.
            string stripped = Regex.Replace(haystack, @"(Right|Left)\s+Box", " ", RegexOptions.IgnoreCase);
            bool hasRight = stripped.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasLeft = stripped.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0;
            if (hasRight && !hasLeft) { _feederHasSideOverride = true; _feederRightSideOverride = true; return; }
            if (hasLeft && !hasRight) { _feederHasSideOverride = true; _feederRightSideOverride = false; }
            // mixed → leave unset
        }

        /// <summary>
        /// With an override active, every slot gets the same answer (true for right, false for
        /// left). Otherwise each slot's IsBack flag from ResolveFeederGeometry decides.
        /// </summary>
        private bool IsTopRow(BoxSlot slot)
        {
            if (_feederHasSideOverride) return _feederRightSideOverride;
            return slot.IsBack;
        }

        /// <summary>
        /// Same rule as IsTopRow, applied to distance editors so they land on the same row as their
        /// slots.
        /// </summary>
        private bool IsTopRowGap(DistanceParam g)
        {
            if (_feederHasSideOverride) return _feederRightSideOverride;
            return g.IsBack;
        }
        /// <summary>
        /// All outputs are reset first. The length comes from "A", or from "AX" when A is not
        /// positive. If both are non-positive the method returns with every slot at position 0 on
        /// the front, and the slots are kept.
        /// </summary>
        private void ResolveFeederGeometry(Element el)
        {
            _feederTotalLengthFt = 0;
            _isSymmetricFeeder = false;
            _distanceParams.Clear();
            foreach (var s in _boxSlots) { s.PositionFromLeftFt = 0; s.IsBack = false; }

            double totalLengthFt = ReadDoubleParam(el, "A");
            if (totalLengthFt <= 0) totalLengthFt = ReadDoubleParam(el, "AX");
            int front = ReadIntParam(el, "Number Of Window");
            int back = ReadIntParam(el, "Number Of Window (Back)");
            if (totalLengthFt <= 0) return;

            // When neither window-count parameter exists, the counts come from slot names
            // containing "Left" (front) or "Right" (back). If no name has either word, the slots
            // are split with the extra one in front: 5 slots gives 3 front and 2 back.
            if (el.LookupParameter("Number Of Window") == null &&
                el.LookupParameter("Number Of Window (Back)") == null)
            {
                front = _boxSlots.Count(s => (s.ParameterName ?? string.Empty)
                    .IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0);
                back = _boxSlots.Count(s => (s.ParameterName ?? string.Empty)
                    .IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0);
                if (front == 0 && back == 0)
                {
                    front = (_boxSlots.Count + 1) / 2;
                    back = _boxSlots.Count - front;
                }
            }

            int total = front + back;
            // Zero windows empties the slot list, and ApplyPickedFeeder then reports the feeder as
            // having no active windows.
            if (total == 0) { _boxSlots.Clear(); return; }

            // Trimming keeps the first `front` Left-named and the first `back` Right-named slots
            // if together they cover the total. For example, Left Box_1..3 and Right Box_1..3 with
            // front 2 and back 1 keeps Left 1, Left 2 and Right 1. Otherwise the first `total`
            // slots are kept. If the counts are larger than the slot list, nothing is trimmed.
            if (total < _boxSlots.Count)
            {
                var leftSlots = _boxSlots
                    .Where(s => (s.ParameterName ?? string.Empty)
                        .IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(front).ToList();
                var rightSlots = _boxSlots
                    .Where(s => (s.ParameterName ?? string.Empty)
                        .IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Take(back).ToList();
                if (leftSlots.Count + rightSlots.Count >= total)
                    _boxSlots = leftSlots.Concat(rightSlots).ToList();
                else
                    _boxSlots = _boxSlots.Take(total).ToList();
            }

            double[] frontInc = ReadIncrements(el, front, isBack: false);
            double[] backInc = ReadIncrements(el, back, isBack: true);

            // The feeder counts as symmetric when it has back windows but no "PA Back" or "PB
            // Back" parameter. Its back distances then reuse the front naming, and its front
            // positions are measured from the far end.
            _isSymmetricFeeder = back > 0 &&
                                 el.LookupParameter("PA Back") == null &&
                                 el.LookupParameter("PB Back") == null;

            // Distance parameters are added front first, then back, each indexed from 0, so the
            // letters restart at A for the back row.
            for (int i = 0; i < frontInc.Length; i++)
                _distanceParams.Add(BuildDistanceParam(el, i, frontInc[i], false));
            for (int i = 0; i < backInc.Length; i++)
                _distanceParams.Add(BuildDistanceParam(el, i, backInc[i], true));

            double[] frontPositions = AsCumulative(frontInc);
            double[] backPositions = AsCumulative(backInc);

            // Mirrors the front positions: with a length of 10 ft and front increments 2 and 3,
            // the cumulative positions 2 and 5 become 8 and 5.
            if (_isSymmetricFeeder && totalLengthFt > 0)
            {
                for (int i = 0; i < frontPositions.Length; i++)
                    frontPositions[i] = totalLengthFt - frontPositions[i];
            }

            // Positions are handed out in list order: front positions fill the first slots and
            // back positions the next ones. This relies on the slot order set by the sort or the
            // trim above.
            int idx = 0;
            for (int i = 0; i < frontPositions.Length && idx < _boxSlots.Count; i++, idx++)
            {
                _boxSlots[idx].PositionFromLeftFt = frontPositions[i];
                _boxSlots[idx].IsBack = false;
            }
            for (int i = 0; i < backPositions.Length && idx < _boxSlots.Count; i++, idx++)
            {
                _boxSlots[idx].PositionFromLeftFt = backPositions[i];
                _boxSlots[idx].IsBack = true;
            }
            // Slots left over when there are fewer positions than slots are marked back at
            // position 0.
            for (; idx < _boxSlots.Count; idx++)
            {
                _boxSlots[idx].IsBack = true;
                _boxSlots[idx].PositionFromLeftFt = 0;
            }

            // The total length is stored only after a full resolve; every early return leaves it
            // at 0.
            _feederTotalLengthFt = totalLengthFt;
        }

        /// <summary>
        /// Tries letter names first (PA, PB, PC…, with " Back" appended for the back row), then the
        /// older numbered names (X1, X2… for front, L1, L2… for back). If neither set has any
        /// positive value, it returns all zeros.
        /// </summary>
        private double[] ReadIncrements(Element el, int count, bool isBack)
        {
            if (count <= 0) return new double[0];

            double[] letterBased = TryReadEach(el, count,
                i => $"P{(char)('A' + i)}{(isBack ? " Back" : string.Empty)}");
            if (letterBased != null) return letterBased;

            string letterPrefix = isBack ? "L" : "X";
            double[] legacy = TryReadEach(el, count, i => letterPrefix + (i + 1).ToString());
            return legacy ?? new double[count];
        }

        /// <summary>
        /// Returns null only when no value in the set is positive. A partly filled set is kept,
        /// with its missing entries as 0.
        /// </summary>
        private static double[] TryReadEach(Element el, int count,
            Func<int, string> nameFor)
        {
            var result = new double[count];
            bool anyFound = false;
            for (int i = 0; i < count; i++)
            {
                double v = ReadDoubleParam(el, nameFor(i));
                if (v > 0) anyFound = true;
                result[i] = v;
            }
            return anyFound ? result : null;
        }

        /// <summary>
        /// Running sum of the distances between windows: [2, 3, 1] becomes positions [2, 5, 6].
        /// </summary>
        private static double[] AsCumulative(double[] increments)
        {
            var cumulative = new double[increments.Length];
            double running = 0;
            for (int i = 0; i < increments.Length; i++)
            {
                running += increments[i];
                cumulative[i] = running;
            }
            return cumulative;
        }

        /// <summary>
        /// Finds the parameters that can override one distance: "Special Edition PA" (or "Special
        /// edition PA") and "PA custom" (or the suffix-first form for back, "PA Back custom"). Only
        /// the first lookup that exists is used.
        /// </summary>
        private static DistanceParam BuildDistanceParam(Element el, int i, double defaultFt, bool isBack)
        {
            string letter = ((char)('A' + i)).ToString();
            string baseName = $"P{letter}";
            string suffix = isBack ? " Back" : string.Empty;

            Parameter specialEditionParam = el.LookupParameter($"Special Edition {baseName}{suffix}")
                                         ?? el.LookupParameter($"Special edition {baseName}{suffix}");
            Parameter customValueParam = el.LookupParameter($"{baseName} custom{suffix}")
                                      ?? el.LookupParameter($"{baseName}{suffix} custom");
            // A back distance with no back-specific override parameters, on a family with no
            // parameter name containing both "Back" and "custom", falls back to the front
            // parameters of the same letter. Front and back then share one override.
            if (isBack && specialEditionParam == null && customValueParam == null)
            {
                bool anyBackParam = el.Parameters.Cast<Parameter>()
                    .Any(p => (p.Definition?.Name ?? "")
                        .IndexOf("Back", StringComparison.OrdinalIgnoreCase) >= 0
                        && (p.Definition?.Name ?? "")
                        .IndexOf("custom", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!anyBackParam)
                {
                    if (specialEditionParam == null)
                        specialEditionParam = el.LookupParameter($"Special Edition {baseName}")
                                           ?? el.LookupParameter($"Special edition {baseName}");
                    if (customValueParam == null)
                        customValueParam = el.LookupParameter($"{baseName} custom");
                }

            }
            return new DistanceParam
            {
                Letter = letter,
                IsBack = isBack,
                DefaultValueFt = defaultFt,
                CurrentValueFt = defaultFt,
                SpecialEditionParam = specialEditionParam,
                CustomValueParam = customValueParam,
            };
        }

        /// <summary>
        /// Uses the same naming fallback as ReadIncrements but returns positions instead of
        /// distances, and ends with zeros when neither naming scheme gives a positive total.
        /// </summary>
        private double[] ComputeWindowPositions(Element el, int count, bool isBack)
        {
            if (count <= 0) return new double[0];

            double[] letterBased = TryCumulative(el, count,
                i => $"P{(char)('A' + i)}{(isBack ? " Back" : string.Empty)}");
            if (letterBased != null) return letterBased;

            string letterPrefix = isBack ? "L" : "X";
            double[] legacy = TryCumulative(el, count, i => letterPrefix + (i + 1).ToString());
            if (legacy != null) return legacy;

            return new double[count];
        }

        /// <summary>
        /// Accumulates while reading: distances 1.5, 0 and 2 give [1.5, 1.5, 3.5]. The set is
        /// rejected when nothing is positive or when the final running total is not positive.
        /// </summary>
        private static double[] TryCumulative(Element el, int count,
            Func<int, string> nameFor)
        {
            var result = new double[count];
            double running = 0;
            bool anyFound = false;
            for (int i = 0; i < count; i++)
            {
                double d = ReadDoubleParam(el, nameFor(i));
                if (d > 0) anyFound = true;
                running += d;
                result[i] = running;
            }
            return anyFound && result[count - 1] > 0 ? result : null;
        }

        /// <summary>
        /// Returns the raw AsDouble value, which for length parameters is in Revit's internal feet.
        /// Missing, non-double or throwing parameters read as 0, which callers treat as absent.
        /// </summary>
        private static double ReadDoubleParam(Element el, string name)
        {
            try
            {
                Parameter p = el?.LookupParameter(name);
                if (p == null) return 0;
                if (p.StorageType != StorageType.Double) return 0;
                return p.AsDouble();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns 0 for a missing, non-integer or throwing parameter, so a window count cannot be
        /// told apart from an explicit zero here.
        /// </summary>
        private static int ReadIntParam(Element el, string name)
        {
            try
            {
                Parameter p = el?.LookupParameter(name);
                if (p == null) return 0;
                if (p.StorageType != StorageType.Integer) return 0;
                return p.AsInteger();
            }
            catch { return 0; }
        }

        private static string SafeElementName(Element el)
        {
            try { return el?.Name ?? "(unnamed)"; }
            catch { return "(unnamed)"; }
        }

        /// <summary>
        /// Rebuilds the layout grid from scratch on every call. With no slots it still refreshes
        /// the count label and the distance editors, so they show an empty state.
        /// </summary>
        private void RenderBoxSlotList()
        {
            feederLayoutHost.Children.Clear();
            feederLayoutHost.RowDefinitions.Clear();
            feederLayoutHost.ColumnDefinitions.Clear();

            if (_boxSlots.Count == 0)
            {
                UpdateSlotsCountLabel();
                RenderDistanceEditors();
                return;
            }
            ApplyDistanceParamsToSlots();

           
            // Three rows: the top slot row (star), a fixed 28-pixel row for the feeder body, and
            // the bottom slot row (star). The second column is auto-sized and holds the side
            // badges.
            feederLayoutHost.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
            feederLayoutHost.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(28)
            });
            feederLayoutHost.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
            feederLayoutHost.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            feederLayoutHost.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            // The top canvas goes in row 0 with the "Right Side" badge and the bottom canvas in
            // row 2 with "Left Side". The feeder body sits between them in row 1, column 0 only.
            PartitionSlots(out var topSlots, out var bottomSlots);
            var topHost = BuildSlotCanvas(topSlots, isTopRow: false);
            Grid.SetRow(topHost, 0);
            Grid.SetColumn(topHost, 0);
            feederLayoutHost.Children.Add(topHost);

            var topSide = BuildSideBadge("Right Side",
                "Right side of the feeder — the top row of slots maps to this face of the busbar (Right Box_* parameters on the family).");
            Grid.SetRow(topSide, 0);
            Grid.SetColumn(topSide, 1);
            feederLayoutHost.Children.Add(topSide);

            var feederBody = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x1F, 0x2A, 0x44)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(4, 0, 4, 0),
                Height = 22,
                CornerRadius = new CornerRadius(4),
                ToolTip = "Feeder body — visual reference for the busbar segment the box slots are mounted on. Clickable slots are the rectangles directly above and below."
            };
            // When G_ProductName is blank or holds a "Not Found." placeholder, the symbol's family
            // name is shown instead, or the element name when there is no family instance.
            string productLabel = ReadStringParam(_selectedFeeder, "G_ProductName");
            if (string.IsNullOrWhiteSpace(productLabel) ||
                string.Equals(productLabel, "Not Found.", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(productLabel, "Feeder. Not Found.", StringComparison.OrdinalIgnoreCase))
            {
                productLabel = (_selectedFeeder as FamilyInstance)?.Symbol?.FamilyName
                             ?? SafeElementName(_selectedFeeder);
            }
            // The body bar is split into three columns: the O marker on the left, the product name
            // stretched and centred in the middle, and the C marker on the right.
            var bodyGrid = new Grid();
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var oLabel = new System.Windows.Controls.TextBlock
            {
                Text = "O",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0xC2, 0x47)),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "O leg (input end). PA / PB / PC distances are measured from this side toward the C leg."
            };
            Grid.SetColumn(oLabel, 0);
            bodyGrid.Children.Add(oLabel);

            var productLabelTb = new System.Windows.Controls.TextBlock
            {
                Text = productLabel,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "G_ProductName parameter of the selected feeder."
            };
            Grid.SetColumn(productLabelTb, 1);
            bodyGrid.Children.Add(productLabelTb);

            var cLabel = new System.Windows.Controls.TextBlock
            {
                Text = "C",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0xC2, 0x47)),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "C leg (opposite end). Furthest reach of the PA / PB / PC chain measured from the O leg."
            };
            Grid.SetColumn(cLabel, 2);
            bodyGrid.Children.Add(cLabel);

            feederBody.Child = bodyGrid;
            Grid.SetRow(feederBody, 1);
            Grid.SetColumn(feederBody, 0);
            feederLayoutHost.Children.Add(feederBody);

            var bottomHost = BuildSlotCanvas(bottomSlots, isTopRow: true);
            Grid.SetRow(bottomHost, 2);
            Grid.SetColumn(bottomHost, 0);
            feederLayoutHost.Children.Add(bottomHost);

            var bottomSide = BuildSideBadge("Left Side",
                "Left side of the feeder — the bottom row of slots maps to this face of the busbar (Left Box_* parameters on the family). Empty on one-way feeders that only mount boxes on the Right side.");
            Grid.SetRow(bottomSide, 2);
            Grid.SetColumn(bottomSide, 1);
            feederLayoutHost.Children.Add(bottomSide);

            // The total-length widget is added to the bottom canvas only when the widget is a
            // FrameworkElement and the bottom host is a Canvas. Its Tag value labels it inside
            // that canvas.
            if (BuildTotalLengthWidget() is FrameworkElement totalLabel
                && bottomHost is Canvas bottomCanvasFinal)
            {
                totalLabel.Tag = "A_TOTAL_LENGTH";
                bottomCanvasFinal.Children.Add(totalLabel);
            }

            // The count label and the distance editors are refreshed after the layout, in both the
            // empty and the filled branch.
            UpdateSlotsCountLabel();
            RenderDistanceEditors();
        }

        /// <summary>
        /// Draws a fixed 110 × 26 semi-transparent red label. It is rotated with a LayoutTransform
        /// rather than a RenderTransform, so layout measures the rotated size and the badge sits as
        /// a narrow vertical strip in the auto-width column.
        /// </summary>
        private UIElement BuildSideBadge(string text, string tooltip)
        {
            var badge = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0xA0, 0xDA, 0x29, 0x1C)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(0),
                Margin = new Thickness(8, 4, 6, 4),
                Width = 110,
                Height = 26,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = tooltip
            };
            badge.Child = new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.LayoutTransform = new System.Windows.Media.RotateTransform(-90);
            return badge;
        }
    }
}
