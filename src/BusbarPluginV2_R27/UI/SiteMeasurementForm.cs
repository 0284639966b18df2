using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BusbarPluginV2_R27.Commands;
using BusbarPluginV2_R27.Core;
using BusbarPluginV2_R27.Helpers;
using BusbarPluginV2_R27.Managers;
using HelixToolkit.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using Material = System.Windows.Media.Media3D.Material;
using Point = System.Windows.Point;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// SITE MEASUREMENT — pick one busbar line, tick the elements that need measuring on site
    /// and create site measurement sheets for them. Selected elements are drawn red in the 3D
    /// preview; everything else stays grey. This window is NON-modal — the user can freely
    /// switch between the Revit view and this window. Every Revit API call is marshalled onto
    /// the API thread with an ExternalEvent.
    /// </summary>
    public partial class SiteMeasurementForm : Window
    {
        // Neutral grey for unselected elements, red for the ones to measure.
        private static readonly Material GrayMaterial = MakeMaterial(MediaColor.FromRgb(150, 156, 164));
        private static readonly Material RedMaterial = MakeMaterial(MediaColor.FromRgb(220, 40, 40));

        private readonly UIApplication _uiApp;
        private readonly ObservableCollection<MeasureItem> _items = new ObservableCollection<MeasureItem>();

        private string _lineName;
        // Document the line was picked in — Create must run on THIS document.
        private Document _sourceDocument;
        // Ids of every element on the selected busbar line (for the 3D “Pick on 3D” filter).
        private readonly HashSet<ElementId> _lineIdSet = new HashSet<ElementId>();
        // 3D viewport lookups.
        private readonly Dictionary<ElementId, GeometryModel3D> _modelById = new Dictionary<ElementId, GeometryModel3D>();
        private readonly Dictionary<DependencyObject, ElementId> _idByVisual = new Dictionary<DependencyObject, ElementId>();

        private bool _isCreating;
        private Point _downPos;

        public SiteMeasurementForm(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            InitializeComponent();

            elementList.ItemsSource = _items;
            // The same predicate serves the list view and the Select all and state checks, so they
            // always agree on what is visible.
            CollectionViewSource.GetDefaultView(_items).Filter = MatchesSearch;

            try
            {
                viewport.RotateGesture = new MouseGesture(MouseAction.RightClick);
                viewport.PanGesture = new MouseGesture(MouseAction.MiddleClick);
            }
            catch { }
        }

        // ------------------------------------------------------------------ external event glue

        /// <summary>
        /// Runs a Revit action on the Revit API thread via <see cref="SiteMeasurementEventHandler"/>.
        /// </summary>
        private void RunRevit(Action<UIApplication> op)
        {
            // The handler runs whatever action is in this slot when the event fires, so the action
            // is assigned before Raise.
            SiteMeasurementEventHandler.Instance.Operation = op;
            SiteMeasurementEventHandler.Event?.Raise();
        }

        /// <summary>
        /// Re-shows this modeless window after a pick.
        /// </summary>
        private void ShowSelf()
        {
            try
            {
                Show();
                Activate();
            }
            catch { }
        }

        // ------------------------------------------------------------------ 1) Pick line

        /// <summary>
        /// Picks one element of the busbar line, expands it into the whole line, fills the
        /// flat list and drives the 3D viewport. On a pick failure / cancel, just re-shows
        /// this window without altering the current list.
        /// </summary>
        private void PickLineBtn_Click(object sender, RoutedEventArgs e)
        {
            // Hidden so the window does not cover the Revit view during picking; the finally in
            // the operation shows it again.
            Hide();
            RunRevit(app =>
            {
                try
                {
                    UIDocument uiDoc = app.ActiveUIDocument;
                    if (uiDoc == null) return;
                    Document doc = uiDoc.Document;

                    Element seed;
                    try
                    {
                        Reference pickRef = uiDoc.Selection.PickObject(
                            ObjectType.Element,
                            "Pick any element on the busbar line you want to measure.");
                        seed = doc.GetElement(pickRef);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                    if (seed == null) return;

                    List<Element> all;
                    try { all = RevitHelper.GetAllConnectedElements(seed, includeNonBusbar: false); }
                    catch { all = null; }
                    // A throwing or empty walk falls back to the picked element alone.
                    if (all == null || all.Count == 0) all = new List<Element> { seed };

                    // A line that still contains duct segments is not split yet — block it
                    // with a clear message.
                    if (all.Any(el => el is Duct))
                    {
                        // Dialogs must open on the UI thread; the return still goes through the
                        // finally below, so the window reappears.
                        Dispatcher.Invoke(new Action(() =>
                            VELVERENDialog.ShowWarning(
                                "This busbar line is not split yet — it still contains duct segments.\n\n" +
                                "Only split busbar lines (where every element is a busbar fitting) " +
                                "can be used for site measurement. Please split the line first, then try again.",
                                "Site Measurement")));
                        return;
                    }

                    // Keep only our busbar fitting instances, de-duplicated by id.
                    List<Element> elements = all.Where(el => el is FamilyInstance && RevitHelper.IsOurElementByNameOrGroup(el))
                                        .GroupBy(el => el.Id).Select(g => g.First()).ToList();
                    // Used only when the filter rejected every element; the seed is then listed
                    // even if it fails the busbar name/group check.
                    if (elements.Count == 0 && seed is FamilyInstance) elements.Add(seed); // last-resort single

                    string lineName = ReadLineName(seed);

                    // PCN → product pairing for the panel, sorted numerically by PCN.
                    List<ElementId> ids = elements.Select(el => el.Id).ToList();
                    // OrderBy is stable, so rows with equal keys keep their order from the
                    // connected-elements walk; PCNs "12", "5", "A" sort as 5, 12, A.
                    List<MeasureItem> built = elements.Select(el => new MeasureItem
                    {
                        Id = el.Id,
                        Pcn = ReadString(el, BusbarParameter.VelverenPcn),
                        Product = ReadProduct(el),
                    }).OrderBy(it => PcnSortKey(it.Pcn)).ToList();

                    // 3D viewport geometry for the same elements.
                    Point3D center;
                    double radius;
                    List<ElemMesh> meshes = ExtractMeshes(doc, ids, out center, out radius);

                    // Push UI updates back on the dispatcher once geometry/pairing for the
                    // whole line has been gathered on the API thread.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        _lineName = lineName;
                        _sourceDocument = doc;
                        _lineIdSet.Clear();
                        foreach (ElementId id in ids) _lineIdSet.Add(id);

                        // Handlers are detached before the old rows are dropped so they no longer
                        // call back into this form.
                        foreach (MeasureItem oldItem in _items) oldItem.PropertyChanged -= Item_PropertyChanged;
                        _items.Clear();
                        foreach (MeasureItem item in built)
                        { item.PropertyChanged += Item_PropertyChanged; _items.Add(item); }

                        lineInfoText.Text = lineName;
                        lineInfoText.ToolTip = lineName;
                        // Counts the filtered busbar fittings, not every connected element.
                        elementCountText.Text = built.Count.ToString();

                        // Must run after _items is refilled, because each mesh takes its first
                        // colour from the IsSelected of the row with the same id.
                        BuildViewport(meshes);

                        pick3DBtn.IsEnabled = built.Count > 0;
                        fitViewBtn.IsEnabled = built.Count > 0;

                        UpdateSelectionState();
                    }));
                }
                finally
                {
                    // Runs on every outcome (including cancel) — re-show unconditionally since
                    // we hid ourselves before raising.
                    Dispatcher.Invoke(new Action(ShowSelf));
                }
            });
        }

        // ------------------------------------------------------------------ 1b) Pick on 3D (floating tool)

        /// <summary>
        /// Hides this window and lets the user pick elements of the loaded line directly in
        /// the Revit view. The picks are mapped back to the list by element id.
        /// </summary>
        private void Pick3DBtn_Click(object sender, RoutedEventArgs e)
        {
            // The id set is copied because the lambda runs later on the API thread, and a new line
            // pick could clear _lineIdSet before the filter is asked about an element.
            if (_lineIdSet.Count == 0) return;
            HashSet<ElementId> allowed = new HashSet<ElementId>(_lineIdSet);

            Hide();
            RunRevit(app =>
            {
                try
                {
                    UIDocument uiDoc = app.ActiveUIDocument;
                    if (uiDoc == null) return;

                    IList<Reference> refs;
                    try
                    {
                        refs = uiDoc.Selection.PickObjects(
                            ObjectType.Element,
                            new LineElementFilter(allowed),
                            "Pick the elements that need site measurement, then click Finish.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                    if (refs == null) return;

                    // A set, so picking the same element twice ticks it once.
                    HashSet<ElementId> picked = new HashSet<ElementId>(refs.Select(r => r.ElementId));

                    // Tick every picked element in the panel (existing ticks are kept).
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Setting IsSelected raises PropertyChanged, which recolours the mesh and
                        // refreshes the buttons.
                        foreach (MeasureItem item in _items)
                            if (picked.Contains(item.Id)) item.IsSelected = true;
                    }));
                }
                finally { Dispatcher.Invoke(new Action(ShowSelf)); }
            });
        }

        // ------------------------------------------------------------------ 2) Create

        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Blocks a second Create while the first is still queued or running; the flag is
            // cleared only in the operation's finally, back on the UI thread.
            if (_isCreating) return;
            // Every ticked row counts, including rows hidden by the search text, so sheets can be
            // made for elements the list is not showing.
            List<ElementId> selected = _items.Where(i => i.IsSelected).Select(i => i.Id).ToList();
            if (selected.Count == 0)
            {
                VELVERENDialog.ShowWarning("Tick at least one element to measure on site.", "Site Measurement");
                return;
            }

            // Scale and line name are read here on the UI thread because the lambda runs on the
            // Revit API thread, which must not touch WPF controls.
            int scale = ReadScale();
            string lineName = _lineName;

            _isCreating = true;
            createBtn.IsEnabled = false;
            pickLineBtn.IsEnabled = false;

            RunRevit(app =>
            {
                try
                {
                    UIDocument uiDoc = app.ActiveUIDocument;
                    Document doc = uiDoc?.Document;
                    // Element ids only mean something in the document they came from, so Create
                    // refuses any other active document; IsValidObject turns false once the picked
                    // document is closed.
                    if (doc == null || _sourceDocument == null || !_sourceDocument.IsValidObject || !doc.Equals(_sourceDocument))
                        throw new InvalidOperationException(
                            "Switch back to the project where the busbar line was selected, or pick the line again.");

                    SiteMeasurementOptions options = new SiteMeasurementOptions
                    {
                        LineName = lineName,
                        MeasureElementIds = selected,
                        IsometricScale = scale,
                    };

                    // Create all site measurement sheets in one transaction on this document.
                    SiteMeasurementResult result = null;
                    using (Transaction txn = new Transaction(doc, "VELVEREN - Create Site Measurement Sheets"))
                    {
                        txn.Start();
                        try
                        {
                            result = SiteMeasurementManager.Create(doc, options);
                            if (txn.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit could not commit the site measurement sheets.");
                        }
                        catch
                        {
                            // A failed Commit can leave the status RolledBack already, so RollBack
                            // is called only while the transaction is still open, and the original
                            // exception is rethrown.
                            if (txn.HasStarted() && txn.GetStatus() != TransactionStatus.RolledBack)
                                txn.RollBack();
                            throw;
                        }
                    }

                    // Pop the first new sheet into view (non-fatal).
                    if (result != null && result.Sheets.Count > 0)
                    {
                        // This runs after the using block so no transaction is open when the
                        // active view changes; a failure is ignored because the sheets are already
                        // committed.
                        try { uiDoc.ActiveView = result.Sheets[0]; }
                        catch { }
                    }

                    int count = result?.Sheets.Count ?? 0;
                    List<string> warnings = result?.Warnings ?? new List<string>();
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (count == 0 && warnings.Count == 0)
                            VELVERENDialog.ShowError("No site measurement sheets were created.", "Site Measurement");
                        else if (warnings.Count > 0)
                            VELVERENDialog.ShowWarning(
                                $"Created {count} site measurement sheet(s).\n\nNotes:\n - " +
                                string.Join("\n - ", warnings.Take(10)) + (warnings.Count > 10 ? "\n - ..." : ""),
                                "Site Measurement");
                        // The window closes only when at least one sheet exists, so the user can
                        // retry otherwise; on success with no warnings no dialog is shown.
                        if (count > 0) Close();
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(new Action(() =>
                        VELVERENDialog.ShowError(ex.Message, "Site Measurement")));
                }
                finally
                {
                    // Runs on every outcome, including after Close, so the busy flag never stays
                    // set.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        _isCreating = false;
                        pickLineBtn.IsEnabled = true;
                        UpdateSelectionState();
                    }));
                }
            });
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private void FitViewBtn_Click(object sender, RoutedEventArgs e)
        {
            try { viewport.ZoomExtents(0); } catch { }
        }

        /// <summary>Reads the isometric-scale dropdown (defaults to 1:20).</summary>
        private int ReadScale()
        {
            try
            {
                if (scaleBox.SelectedItem is ComboBoxItem item && item.Tag != null
                    && int.TryParse(item.Tag.ToString(), out int v) && v > 0) return v;
            }
            catch { }
            // 20 matches the default SelectedIndex of the dropdown and is also used when the Tag
            // is missing, unparsable or not positive.
            return 20;
        }

        // ------------------------------------------------------------------ 3) Select sync

        private bool MatchesSearch(object value)
        {
            if (!(value is MeasureItem item)) return false;
            // searchBox can still be null while InitializeComponent runs and the view applies this
            // filter.
            string f = searchBox?.Text?.Trim() ?? string.Empty;
            return f.Length == 0 || item.Display.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire inside InitializeComponent, before the controls declared later
            // in the XAML are assigned.
            if (elementList == null || selectAllBox == null) return; // during initialization
            CollectionViewSource.GetDefaultView(_items).Refresh();
            UpdateSelectionState();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            bool check = selectAllBox.IsChecked == true;
            // Only rows matching the search text are changed; ticks on hidden rows stay as they
            // were.
            foreach (MeasureItem i in _items.Where(MatchesSearch)) i.IsSelected = check;
            UpdateSelectionState();
        }

        private void UpdateSelectionState()
        {
            List<MeasureItem> visible = _items.Where(MatchesSearch).ToList();
            selectAllBox.IsEnabled = visible.Count > 0 && !_isCreating;
            // Checked only when every visible row is ticked; an empty filtered list leaves it
            // unchecked.
            selectAllBox.IsChecked = visible.Count > 0 && visible.All(i => i.IsSelected);
            // Depends on any ticked row, including hidden ones, matching what Create will send.
            createBtn.IsEnabled = !_isCreating && _items.Any(i => i.IsSelected);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only react to selection changes.
            if (e.PropertyName != nameof(MeasureItem.IsSelected)) return;
            if (!(sender is MeasureItem item)) return;

            if (_modelById.TryGetValue(item.Id, out GeometryModel3D model))
            {
                Material mat = item.IsSelected ? RedMaterial : GrayMaterial;
                // The materials are frozen and shared, so switching the reference recolours the
                // model; BackMaterial changes too so back faces match.
                model.Material = mat;
                model.BackMaterial = mat;
            }
            UpdateSelectionState();
        }

        // ------------------------------------------------------------------ 3D viewport

        private void BuildViewport(List<ElemMesh> meshes)
        {
            viewport.Children.Clear();
            _modelById.Clear();
            _idByVisual.Clear();

            foreach (ElemMesh em in meshes)
            {
                MeshGeometry3D mesh = new MeshGeometry3D();
                foreach (Point3D p in em.Positions) mesh.Positions.Add(p);
                foreach (Vector3D n in em.Normals) mesh.Normals.Add(n);
                foreach (int idx in em.Indices) mesh.TriangleIndices.Add(idx);
                // Frozen only after it is filled; a frozen mesh cannot be changed.
                mesh.Freeze();

                bool sel = _items.FirstOrDefault(it => it.Id == em.Id)?.IsSelected == true;
                GeometryModel3D gm = new GeometryModel3D(mesh, sel ? RedMaterial : GrayMaterial)
                {
                    BackMaterial = sel ? RedMaterial : GrayMaterial,
                };
                ModelVisual3D visual = new ModelVisual3D { Content = gm };
                viewport.Children.Add(visual);

                _modelById[em.Id] = gm;
                // Keyed by the ModelVisual3D instance, which is the object FindNearest hands back
                // for a hit.
                _idByVisual[visual] = em.Id;
            }

            // Children.Clear above also removed the previous lights, so each build adds exactly
            // one light set after the meshes.
            viewport.Children.Add(new DefaultLights());

            // Fit once the visual tree has actually rendered so the bounds are real.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                try { viewport.ZoomExtents(0); } catch { }
            }));

            previewHint.Visibility = meshes.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Viewport_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _downPos = e.GetPosition(viewport);
        }

        /// <summary>
        /// Click-to-select in the 3D view: maps the picked visual back to its element so it can
        /// be toggled in the list. A click that moved the camera (orbit) is ignored.
        /// </summary>
        private void Viewport_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point up = e.GetPosition(viewport);
            // Movement is measured as |dx| + |dy| in pixels; a press at (100,100) released at
            // (103,102) gives 5, which is more than 4, so the click is ignored.
            if (Math.Abs(up.X - _downPos.X) + Math.Abs(up.Y - _downPos.Y) > 4) return;
            if (viewport.FindNearest(up, out _, out _, out DependencyObject visual) && visual != null
                && _idByVisual.TryGetValue(visual, out ElementId id))
            {
                MeasureItem item = _items.FirstOrDefault(i => i.Id == id);
                // Toggling goes through IsSelected, so the list checkbox and the mesh colour
                // follow.
                if (item != null) item.IsSelected = !item.IsSelected;
            }
        }

        /// <summary>
        /// Triangulates each element's main solid(s) once, capturing triangle positions +
        /// per-triangle face normals + overall bounds for the viewport.
        /// </summary>
        private static List<ElemMesh> ExtractMeshes(Document doc, IEnumerable<ElementId> ids,
            out Point3D center, out double radius)
        {
            List<ElemMesh> result = new List<ElemMesh>();
            // Bounds start inverted so the first vertex sets both min and max; any records whether
            // one was seen.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            Options opts = new Options
            {
                DetailLevel = ViewDetailLevel.Medium,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
            };

            foreach (ElementId id in ids)
            {
                Element el = doc.GetElement(id);
                GeometryElement geo = null;
                try { geo = el?.get_Geometry(opts); } catch { }
                if (geo == null) continue;

                ElemMesh em = new ElemMesh { Id = id };
                CollectGeometry(geo, em, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, ref any);
                // Elements that yield no triangles are left out, so their rows never change colour
                // and cannot be clicked in the 3D view.
                if (em.Positions.Count > 0) result.Add(em);
            }

            if (any)
            {
                center = new Point3D((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
                // Radius is half the box diagonal; a 4 × 3 × 0 box has diagonal 5 and radius 2.5,
                // in Revit internal units.
                radius = 0.5 * Math.Sqrt(
                    (maxX - minX) * (maxX - minX) +
                    (maxY - minY) * (maxY - minY) +
                    (maxZ - minZ) * (maxZ - minZ));
            }
            else
            {
                // No vertex was seen, so a unit sphere at the origin stands in for the bounds.
                center = new Point3D(0, 0, 0);
                radius = 1.0;
            }
            return result;
        }

        private static void CollectGeometry(GeometryElement ge, ElemMesh em,
            ref double minX, ref double minY, ref double minZ,
            ref double maxX, ref double maxY, ref double maxZ, ref bool any)
        {
            foreach (GeometryObject obj in ge)
            {
                // Solids without faces are skipped; they add nothing to draw.
                if (obj is Solid solid && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        Mesh faceMesh = null;
                        try { faceMesh = face.Triangulate(); }
                        catch { }
                        if (faceMesh == null) continue;
                        AddMesh(faceMesh, em, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, ref any);
                    }
                }
                else if (obj is GeometryInstance inst)
                {
                    GeometryElement inGe = null;
                    // GetInstanceGeometry returns the nested geometry already moved into model
                    // coordinates, so meshes from all elements share one frame and one bounding
                    // box.
                    try { inGe = inst.GetInstanceGeometry(); } catch { }
                    if (inGe != null) CollectGeometry(inGe, em, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, ref any);
                }
                else if (obj is Mesh m)
                {
                    AddMesh(m, em, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, ref any);
                }
            }
        }

        private static void AddMesh(Mesh m, ElemMesh em,
            ref double minX, ref double minY, ref double minZ,
            ref double maxX, ref double maxY, ref double maxZ, ref bool any)
        {
            int tri = m.NumTriangles;
            for (int i = 0; i < tri; i++)
            {
                MeshTriangle t = m.get_Triangle(i);
                XYZ a = t.get_Vertex(0);
                XYZ b = t.get_Vertex(1);
                XYZ c = t.get_Vertex(2);

                // Flat per-face normal (cross product), so the grey/red shading reads as
                // solid rather than smoothed. Degenerate triangles fall back to +Z.
                XYZ cross = (b - a).CrossProduct(c - a);
                double crossLen = cross.GetLength();
                // Below 1e-9 the triangle has no usable area and no direction, so +Z is used.
                Vector3D normal = crossLen > 1e-9
                    ? new Vector3D(cross.X / crossLen, cross.Y / crossLen, cross.Z / crossLen)
                    : new Vector3D(0, 0, 1);

                // Each triangle gets its own three vertices instead of sharing them, which lets
                // every corner carry that triangle's flat normal; a mesh holds 3 positions per
                // triangle.
                int baseIdx = em.Positions.Count;
                em.Positions.Add(new Point3D(a.X, a.Y, a.Z));
                em.Positions.Add(new Point3D(b.X, b.Y, b.Z));
                em.Positions.Add(new Point3D(c.X, c.Y, c.Z));
                em.Normals.Add(normal);
                em.Normals.Add(normal);
                em.Normals.Add(normal);
                em.Indices.Add(baseIdx);
                em.Indices.Add(baseIdx + 1);
                em.Indices.Add(baseIdx + 2);

                XYZ[] verts = { a, b, c };
                for (int v = 0; v < 3; v++)
                {
                    any = true;
                    double x = verts[v].X, y = verts[v].Y, z = verts[v].Z;
                    if (x < minX) minX = x; if (y < minY) minY = y; if (z < minZ) minZ = z;
                    if (x > maxX) maxX = x; if (y > maxY) maxY = y; if (z > maxZ) maxZ = z;
                }
            }
        }

        /// <summary>
        /// Diffuse colour plus a soft grey specular highlight, frozen for reuse.
        /// </summary>
        private static Material MakeMaterial(MediaColor c)
        {
            MaterialGroup g = new MaterialGroup();
            g.Children.Add(new DiffuseMaterial(new SolidColorBrush(c)));
            g.Children.Add(new SpecularMaterial(new SolidColorBrush(MediaColor.FromRgb(60, 60, 60)), 20));
            g.Freeze();
            return g;
        }

        // ------------------------------------------------------------------ read-only parameter helpers

        /// <summary>
        /// Reads the busbar LINE name from any element on the line, first by the parameter's
        /// API name, then through the generic parameter read, else a safe default.
        /// </summary>
        private static string ReadLineName(Element seed)
        {
            try
            {
                // Several parameters can share this name; the first string one with a non-empty
                // value wins.
                foreach (var p in seed.GetParameters(BusbarParameter.LineName.ApiName()))
                    if (p != null && p.StorageType == StorageType.String)
                    {
                        string v = p.AsString();
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                // Fallback through the generic read, then a safe default — never throw
                // (this runs on the API thread inside the line-pick operation).
                string generic = seed.Read<string>(BusbarParameter.LineName);
                if (!string.IsNullOrEmpty(generic)) return generic;
            }
            catch { }
            return "Busbar Line";
        }

        /// <summary>Reads a trimmed string instance/type parameter, or null when absent/blank.</summary>
        private static string ReadString(Element el, BusbarParameter p)
        {
            try
            {
                string v = el.Read<string>(p);
                // Whitespace-only values count as absent, so Display shows its placeholder.
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Product name for the panel: the product name parameter, falling back to the family
        /// name (or the element name).
        /// </summary>
        private static string ReadProduct(Element el)
        {
            string v = ReadString(el, BusbarParameter.GProductName);
            if (!string.IsNullOrEmpty(v)) return v;
            try
            {
                // Falls back to the element name when the element is not a family instance or has
                // no symbol.
                return (el as FamilyInstance)?.Symbol?.FamilyName ?? el.Name;
            }
            catch { return el.Name; }
        }

        private static int PcnSortKey(string pcn)
        {
            // "05" gives 5; null, blank or non-numeric PCNs get int.MaxValue and therefore sort
            // last.
            return int.TryParse(pcn, out int n) ? n : int.MaxValue;
        }

        /// <summary>One element's triangulated mesh for the viewport, kept in ID form.</summary>
        private class ElemMesh
        {
            public ElementId Id;
            public List<Point3D> Positions = new List<Point3D>();
            public List<Vector3D> Normals = new List<Vector3D>();
            public List<int> Indices = new List<int>();
        }

        /// <summary>
        /// One row in the panel.
        /// </summary>
        public class MeasureItem : INotifyPropertyChanged
        {
            private bool _isSelected;
            public ElementId Id { get; set; }
            public string Pcn { get; set; }
            public string Product { get; set; }

            /// <summary>e.g. "P05   UT1250" (or "P—   (busbar element)" when blank).</summary>
            public string Display =>
                $"{(string.IsNullOrWhiteSpace(Pcn) ? "P—" : "P" + Pcn)}   {(string.IsNullOrWhiteSpace(Product) ? "(busbar element)" : Product)}";

            public bool IsSelected
            {
                get { return _isSelected; }
                // Raises only on a real change, so ticking an already ticked row does not recolour
                // or recount.
                set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>
        /// Selection filter for "Pick on 3D": only allows elements that belong to the currently
        /// loaded busbar line, so the user can't accidentally pick unrelated geometry.
        /// </summary>
        private class LineElementFilter : ISelectionFilter
        {
            /// <summary>
            /// Holds the copy taken when Pick on 3D was pressed, not the live line set.
            /// </summary>
            private readonly HashSet<ElementId> _allowed;
            public LineElementFilter(HashSet<ElementId> allowed) { _allowed = allowed; }
            public bool AllowElement(Element elem) => elem != null && _allowed.Contains(elem.Id);
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
