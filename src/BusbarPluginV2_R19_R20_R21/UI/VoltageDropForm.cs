/*
 * Holds the elements of one busbar line as editable grid rows and hands work off to
 * VoltageDropEventHandler. Each button or row selection sets the handler's static PendingOp (and
 * PendingSelectId for highlighting) and then raises its external event, so those statics are the
 * shared state between form and handler. LoadLineElements rebuilds the rows from caller-supplied
 * data, and SnapshotInput copies the loaded rows into a CalcInput. The header's source voltage and
 * default cos φ fill in wherever a value is missing or invalid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using BusbarPluginV2_R19_R20_R21.Commands;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class VoltageDropForm : Window
    {
        /// <summary>
        /// Grid row model. Every setter raises PropertyChanged, even when the value is unchanged,
        /// so edits made in code show up in the bound grid.
        /// </summary>
        public class LineElementRow : INotifyPropertyChanged
        {
            public Autodesk.Revit.DB.ElementId ElementId { get; set; }

            // Static info — populated when the line is loaded.
            private int _index;
            public int Index
            {
                get { return _index; }
                set { _index = value; OnChanged("Index"); }
            }

            private string _familyName;
            public string FamilyName
            {
                get { return _familyName; }
                set { _familyName = value; OnChanged("FamilyName"); }
            }

            private string _idText;
            public string IdText
            {
                get { return _idText; }
                set { _idText = value; OnChanged("IdText"); }
            }

            // Optional load this row feeds. 0 (or negative) ⇒ pure section,
            // no branch current contribution.
            private double _powerKw;
            public double PowerKw
            {
                get { return _powerKw; }
                set { _powerKw = value; OnChanged("PowerKw"); }
            }

            // Per-row cos φ override. The cell value is taken when the input
            // is snapshotted and falls back to the header default when 0.
            private double _cosPhi;
            public double CosPhi
            {
                get { return _cosPhi; }
                set { _cosPhi = value; OnChanged("CosPhi"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnChanged(string p)
            {
                // The handler is copied to a local so that a subscriber removed between the null
                // check and the call cannot cause a null invocation.
                var h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs(p));
            }
        }

        /// <summary>
        /// A plain copy with no change notification, so the handler works on values detached from
        /// the live grid rows.
        /// </summary>
        public class TapOffSnapshot
        {
            public Autodesk.Revit.DB.ElementId ElementId { get; set; }
            public double PowerKw { get; set; }
            public double CosPhi { get; set; }
        }

        // Snapshot of everything the external handler needs to recompute the
        // drop. Built on the UI thread in SnapshotInput.
        public class CalcInput
        {
            public List<TapOffSnapshot> TapOffs { get; set; }
            public double SourceVoltageV { get; set; }
            public Autodesk.Revit.DB.ElementId SeedElementId { get; set; }

            public CalcInput()
            {
                // Created here so SnapshotInput can Add without a null check. The list stays empty
                // when no row carries a load.
                TapOffs = new List<TapOffSnapshot>();
            }
        }

        // Row data passed in after a successful pick. The row's editable
        // PowerKw / CosPhi start from the existing values.
        public class LineRowData
        {
            public Autodesk.Revit.DB.ElementId ElementId { get; set; }
            public string FamilyName { get; set; }
            public double ExistingPowerKw { get; set; }
            public double ExistingCosPhi { get; set; }
        }

        // Set when a line is loaded via LoadLineElements.
        public Autodesk.Revit.DB.ElementId SeedElementId { get; set; }

        public ObservableCollection<LineElementRow> Elements { get; } = new ObservableCollection<LineElementRow>();

        private bool _suppressSelectionPing;   // true while loading rows from code

        public VoltageDropForm()
        {
            InitializeComponent();
            elementsGrid.ItemsSource = Elements;

            // CollectionChanged fires only on Add, Remove and Clear, not when a row's PowerKw is
            // edited. The count therefore refreshes when rows are replaced, not when a load is
            // typed.
            Elements.CollectionChanged += (_, __) => UpdateRowCount();
            UpdateRowCount();
        }

        public void LoadLineElements(Autodesk.Revit.DB.ElementId seedId, IList<LineRowData> rows)
        {
            // Raised before Clear because clearing and re-adding rows can change the grid
            // selection, which would otherwise trigger SelectInView pings. The finally block
            // resets the flag even if loading throws.
            _suppressSelectionPing = true;
            try
            {
                Elements.Clear();
                SeedElementId = seedId;

                if (rows != null)
                {
                    double defaultCos = ReadDefaultCosPhi();
                    // Numbers are 1-based and count only kept rows. For input [A, null, B], A gets
                    // 1 and B gets 2.
                    int i = 1;
                    foreach (var r in rows)
                    {
                        if (r == null || r.ElementId == null) continue;
                        // A stored cos φ of 0 or below is replaced by the header default. With an
                        // unparsable header box, 0 becomes 0.95.
                        Elements.Add(new LineElementRow
                        {
                            ElementId = r.ElementId,
                            Index     = i++,
                            FamilyName = r.FamilyName ?? "(unnamed family)",
                            IdText    = "#" + r.ElementId.IntegerValue,
                            PowerKw   = r.ExistingPowerKw,
                            CosPhi    = r.ExistingCosPhi > 0 ? r.ExistingCosPhi : defaultCos,
                        });
                    }
                }

                int count = Elements.Count;
                lineSelectorStatus.Text = count == 0
                    ? "The picked element has no connected line."
                    : "Line loaded: " + count + " elements. Click a row to highlight it in the viewport, then type the load power (kW) on output boxes.";
                hintText.Text = count == 0
                    ? "Click Select Line and pick a busbar element."
                    : "Type the load power (kW) on the rows that feed a machine; leave 0 for plain sections. Click a row to highlight it in the viewport.";

                // Enabled only when rows exist. CalculateBtn_Click still checks both conditions
                // itself.
                CalculateBtn.IsEnabled = count > 0;
            }
            finally
            {
                _suppressSelectionPing = false;
            }
        }

        // Walk the current Elements list and build a snapshot the external
        // handler can hand off to the calc engine. Reads the form's
        // selected source-voltage and the default cos φ from the header.
        public CalcInput SnapshotInput()
        {
            // The voltage comes from the combo box and falls back to 400 V; see
            // ReadSelectedVoltage.
            var input = new CalcInput
            {
                SourceVoltageV = ReadSelectedVoltage(),
                SeedElementId  = SeedElementId,
            };

            // The default is read again at snapshot time, so a row whose cell was edited to 0
            // takes the header value current at calculation, not the value from load time.
            double defaultCos = ReadDefaultCosPhi();
            foreach (var row in Elements)
            {
                if (row == null || row.ElementId == null) continue;
                // Rows with zero or negative power are omitted, so TapOffs can contain fewer
                // entries than Elements.
                if (row.PowerKw <= 0) continue; // only rows with an actual load feed the drop
                input.TapOffs.Add(new TapOffSnapshot
                {
                    ElementId = row.ElementId,
                    PowerKw   = row.PowerKw,
                    CosPhi    = row.CosPhi > 0 ? row.CosPhi : defaultCos,
                });
            }
            return input;
        }

        // ---- Event handlers ------------------------------------------------

        private void SelectLineBtn_Click(object sender, RoutedEventArgs e)
        {
            // PendingOp must be set before Raise because the handler reads the static field. If
            // Event is null nothing happens, and exceptions from Raise are swallowed.
            VoltageDropEventHandler.PendingOp = VoltageDropEventHandler.Op.SelectLine;
            try { VoltageDropEventHandler.Event?.Raise(); } catch { }
        }

        private void CalculateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Elements.Count == 0)
            {
                hintText.Text = "Pick a line first via Select Line.";
                return;
            }
            // Blocks a calculation where SnapshotInput would produce an empty TapOffs list.
            if (Elements.Count(r => r.PowerKw > 0) == 0)
            {
                hintText.Text = "Type the load power (kW) on at least one row before calculating.";
                return;
            }

            VoltageDropEventHandler.PendingOp = VoltageDropEventHandler.Op.Calculate;
            try { VoltageDropEventHandler.Event?.Raise(); } catch { }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void ElementsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes caused by LoadLineElements rebuilding the rows.
            if (_suppressSelectionPing) return;

            var row = elementsGrid.SelectedItem as LineElementRow;
            if (row == null) return;
            if (row.ElementId == null) return;

            // The id is stored before the op and the Raise so the handler finds both when it runs.
            VoltageDropEventHandler.PendingSelectId = row.ElementId;
            VoltageDropEventHandler.PendingOp       = VoltageDropEventHandler.Op.SelectInView;
            try { VoltageDropEventHandler.Event?.Raise(); } catch { }
        }

        private void UpdateRowCount()
        {
            int total  = Elements.Count;
            int loaded = Elements.Count(r => r.PowerKw > 0);
            // With 5 rows and 1 loaded, the text reads "5 elements · 1 output box"; with 2 loaded,
            // "boxes". An empty grid shows an empty string.
            rowCountText.Text = total == 0
                ? ""
                : total + " elements   ·   " + loaded + " output box" + (loaded == 1 ? "" : "es");
        }

        // ---- Value readers -------------------------------------------------

        private double ReadSelectedVoltage()
        {
            var item = sourceVoltageCombo.SelectedItem as ComboBoxItem;
            // The item's Content is parsed with the invariant culture, so "400" gives 400. A
            // missing selection, non-numeric text or a value of 0 or below falls back to 400.
            string txt = item?.Content?.ToString() ?? "";
            double v;
            if (double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
                return v;
            return 400.0;
        }

        private double ReadDefaultCosPhi()
        {
            // The comma is swapped for a dot so "0,9" parses as 0.9. A null box reads as empty and
            // falls back.
            string txt = (defaultCosPhiBox?.Text ?? "").Trim().Replace(',', '.');
            double v;
            // Only values in (0, 1] are accepted. For example, 1.2 or 0 both yield the 0.95
            // default.
            if (double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && v > 0 && v <= 1)
                return v;
            return 0.95;
        }
    }
}
