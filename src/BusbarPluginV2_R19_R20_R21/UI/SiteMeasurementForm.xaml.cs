/*
 * Runs a WPF dialog in which the user picks one busbar line in Revit, sees its busbar fittings as
 * a list sorted by PCN and as a 3D preview, ticks the ones to measure, and then creates site
 * measurement sheets for them. Every Revit API call runs inside a lambda queued through
 * SiteMeasurementEventHandler, and results return to the window thread through Dispatcher.Invoke.
 * Picking a line replaces the list, the id set, the source document and the viewport together. The
 * 3D pick and create steps depend on that state. Each tick change on a MeasureItem raises
 * PropertyChanged, which recolours its mesh and refreshes the select-all box and create button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using HelixToolkit.Wpf;
using BusbarPluginV2_R19_R20_R21.Commands;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Helpers;
using BusbarPluginV2_R19_R20_R21.Managers;
using Material = System.Windows.Media.Media3D.Material;
using MediaMatrix3D = System.Windows.Media.Media3D.Matrix3D;
using MediaPoint3D = System.Windows.Media.Media3D.Point3D;
using MediaVector3D = System.Windows.Media.Media3D.Vector3D;
using WindowsPoint = System.Windows.Point;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Site measurement form.
    ///
    /// All Revit work (pick, gather, create) is handed to SiteMeasurementEventHandler, and the
    /// dialog hides while a pick runs and re-shows itself once the pick has finished.
    /// </summary>
    public partial class SiteMeasurementForm : Window
    {
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Bound to elementList and filtered through its default view by MatchesSearch; while an
        /// item is in here its PropertyChanged is hooked to Item_PropertyChanged.
        /// </summary>
        private readonly ObservableCollection<MeasureItem> _items = new ObservableCollection<MeasureItem>();
        /// <summary>
        /// Ids of every element of the picked line; empty until a line has been picked, and
        /// Pick3DBtn_Click does nothing while it is empty.
        /// </summary>
        private readonly HashSet<ElementId> _lineIdSet = new HashSet<ElementId>();
        /// <summary>
        /// Element id to preview model, so a tick change can recolour the matching mesh; elements
        /// without triangles have no entry.
        /// </summary>
        private readonly Dictionary<ElementId, GeometryModel3D> _modelById = new Dictionary<ElementId, GeometryModel3D>();
        /// <summary>
        /// Reverse map from viewport visual to element id, used by the left-click hit test; lights
        /// are not in it, so hits on them are ignored.
        /// </summary>
        private readonly Dictionary<DependencyObject, ElementId> _idByVisual = new Dictionary<DependencyObject, ElementId>();
        private string _lineName;
        /// <summary>
        /// Captured at pick time; create refuses to run unless the active document is still this
        /// one and still valid.
        /// </summary>
        private Document _sourceDocument;
        /// <summary>
        /// Blocks a second create while one is queued or running; cleared in that operation's
        /// finally block.
        /// </summary>
        private bool _isCreating;
        /// <summary>
        /// Mouse-down position, compared on mouse-up to tell a click from a drag.
        /// </summary>
        private WindowsPoint _downPos;

        public SiteMeasurementForm(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            InitializeComponent();

            elementList.ItemsSource = _items;
            // The filter is re-applied only when the view is refreshed, which
            // SearchBox_TextChanged does on each keystroke.
            CollectionViewSource.GetDefaultView(_items).Filter = MatchesSearch;

            // Replace the viewport's default mouse gestures: right-drag rotates, middle-drag pans.
            try
            {
                viewport.RotateGesture = new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.RightClick);
                viewport.PanGesture = new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.MiddleClick);
            }
            catch { }
        }

        /// <summary>
        /// Queue work for the Revit API thread through the external event, without showing or
        /// activating this dialog.
        /// </summary>
        private void RunRevit(Action<UIApplication> op)
        {
            // Each call overwrites the handler's Operation property; if Event is null nothing is
            // raised and the lambda is not run.
            SiteMeasurementEventHandler.Instance.Operation = op;
            SiteMeasurementEventHandler.Event?.Raise();
        }

        /// <summary>Re-show and re-activate the dialog.</summary>
        private void ShowSelf()
        {
            // Failures are swallowed, for example Show throwing once the window has already been
            // closed.
            try { Show(); Activate(); } catch { }
        }

        // ---------------------------------------------------------------- pick line
        private void PickLineBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Hide (don't close) while the pick has Revit's UI focus.
            Hide();
            // The lambda runs later on Revit's thread, so every touch of window state inside it
            // goes through Dispatcher.Invoke.
            RunRevit(app =>
            {
                // The finally block re-shows the dialog on every exit path, including the early
                // returns for no document, a cancelled pick and the duct warning.
                try
                {
                    var uiDoc = app.ActiveUIDocument;
                    if (uiDoc == null) return;
                    var doc = uiDoc.Document;

                    Element seed;
                    try
                    {
                        // PickObject throws OperationCanceledException when the user presses
                        // Escape; that is treated as a quiet return.
                        var pickRef = uiDoc.Selection.PickObject(ObjectType.Element, "Pick any element on the busbar line you want to measure.");
                        seed = doc.GetElement(pickRef);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                    if (seed == null) return;

                    List<Element> chain;
                    // If gathering the connected chain throws or finds nothing, the seed alone
                    // stands in for the line.
                    try { chain = RevitHelper.GetAllConnectedElements(seed); } catch { chain = null; }
                    if (chain == null || chain.Count == 0) chain = new List<Element> { seed };

                    // HARD GATE: only a split line may go through site measurement. If the picked line
                    // is still an unsplit duct run, drawing + numbering only its busbar part would
                    // silently produce a wrong drawing, so we refuse here, before anything downstream.
                    if (chain.Any(el => el is Duct))
                    {
                        // The warning is a WPF dialog, so it must be shown on the window thread,
                        // not Revit's.
                        Dispatcher.Invoke(() =>
                            VELVERENDialog.ShowWarning(
                                "This busbar line is not split yet — it still contains duct segments.\n\n" +
                                "Only split busbar lines (where every element is a busbar fitting) can be used for site measurement. " +
                                "Please split the line first, then try again.",
                                "Site Measurement"));
                        return;
                    }

                    // Keeps family instances that RevitHelper accepts and removes repeated ids;
                    // GroupBy keeps the first occurrence of each id.
                    var elements = chain
                        .Where(el => el is FamilyInstance && RevitHelper.IsOurElementByNameOrGroup(el))
                        .GroupBy(el => el.Id)
                        .Select(g => g.First())
                        .ToList();
                    // If the filter leaves nothing but the seed is a family instance, the seed
                    // alone is measured, even though it failed the name check.
                    if (elements.Count == 0 && seed is FamilyInstance) elements = new List<Element> { seed };

                    var lineName = ReadLineName(seed);
                    var ids = elements.Select(el => el.Id).ToList();
                    // Sorted by PCN read as an integer; a missing or non-numeric PCN sorts last.
                    // For PCNs "10", "2" and "A" the order is 2, 10, A, and ties keep chain order
                    // because OrderBy is stable.
                    var built = elements.Select(el => new MeasureItem
                    {
                        Id = el.Id,
                        Pcn = ReadString(el, BusbarParameter.VelverenPcn),
                        Product = ReadProduct(el)
                    }).OrderBy(it => PcnSortKey(it.Pcn)).ToList();

                    MediaPoint3D center;
                    double radius;
                    // Geometry is read here, on Revit's thread, because it needs the Revit API;
                    // only plain WPF points and vectors cross to the window thread.
                    var meshes = ExtractMeshes(doc, ids, out center, out radius);

                    Dispatcher.Invoke(() =>
                    {
                        _lineName = lineName;
                        _sourceDocument = doc;

                        _lineIdSet.Clear();
                        foreach (var id in ids) _lineIdSet.Add(id);

                        // Old items are unhooked before they are cleared, so discarded items can
                        // no longer trigger Item_PropertyChanged.
                        foreach (var it in _items) it.PropertyChanged -= Item_PropertyChanged;
                        _items.Clear();
                        foreach (var it in built)
                        {
                            it.PropertyChanged += Item_PropertyChanged;
                            _items.Add(it);
                        }

                        lineInfoText.Text = lineName;
                        lineInfoText.ToolTip = lineName;
                        elementCountText.Text = built.Count.ToString();
                        // Runs after the new items are added, because BuildViewport looks each
                        // mesh's item up in _items to choose its colour; new items start unticked,
                        // so every mesh starts gray.
                        BuildViewport(meshes);
                        pick3DBtn.IsEnabled = built.Count > 0;
                        fitViewBtn.IsEnabled = built.Count > 0;
                        UpdateSelectionState();
                    });
                }
                finally
                {
                    // The pick is over, so it's safe to bring the dialog back.
                    Dispatcher.Invoke(ShowSelf);
                }
            });
        }

        // ---------------------------------------------------------------- 3D pick
        private void Pick3DBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_lineIdSet.Count == 0) return;
            // A copy, so the selection filter does not see later changes to _lineIdSet while
            // Revit's pick is open.
            var allowed = new HashSet<ElementId>(_lineIdSet);
            Hide();
            RunRevit(app =>
            {
                try
                {
                    var uiDoc = app.ActiveUIDocument;
                    if (uiDoc == null) return;
                    IList<Reference> refs;
                    try
                    {
                        // LineElementFilter lets only elements of the current line be picked.
                        refs = uiDoc.Selection.PickObjects(ObjectType.Element, new LineElementFilter(allowed), "Pick the elements that need site measurement, then click Finish.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                    if (refs == null) return;
                    var picked = new HashSet<ElementId>(refs.Select(r => r.ElementId));
                    Dispatcher.Invoke(() =>
                    {
                        // Picking only adds ticks; items ticked earlier but not picked now stay
                        // ticked.
                        foreach (var it in _items) if (picked.Contains(it.Id)) it.IsSelected = true;
                    });
                }
                finally
                {
                    Dispatcher.Invoke(ShowSelf);
                }
            });
        }

        // ---------------------------------------------------------------- create
        private void CreateBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Ignores clicks while an earlier create is still queued or running.
            if (_isCreating) return;
            var selected = _items.Where(i => i.IsSelected).Select(i => i.Id).ToList();
            if (selected.Count == 0)
            {
                VELVERENDialog.ShowWarning("Tick at least one element to measure on site.", "Site Measurement");
                return;
            }
            // The scale and line name are read on the window thread now, because the lambda below
            // runs on Revit's thread.
            int scale = ReadScale();
            var lineName = _lineName;
            _isCreating = true;
            createBtn.IsEnabled = false;
            pickLineBtn.IsEnabled = false;
            // No Hide() here: nothing re-shows us, and a hidden parent window strands a modeless dialog.
            RunRevit(app =>
            {
                try
                {
                    var uiDoc = app.ActiveUIDocument;
                    var doc = uiDoc?.Document;
                    // Guards against the user switching projects or closing the picked one;
                    // IsValidObject turns false once the source document is gone.
                    if (doc == null || _sourceDocument == null || !_sourceDocument.IsValidObject || !doc.Equals(_sourceDocument))
                        throw new InvalidOperationException("Switch back to the project where the busbar line was selected, or pick the line again.");

                    var opts = new SiteMeasurementOptions
                    {
                        LineName = lineName,
                        MeasureElementIds = selected,
                        IsometricScale = scale
                    };

                    SiteMeasurementResult result = null;
                    // Any failure inside, including a commit that does not return Committed, rolls
                    // the transaction back if it is still open and rethrows to the outer catch.
                    using (var t = new Transaction(doc, "VELVEREN - Create Site Measurement Sheets"))
                    {
                        t.Start();
                        try
                        {
                            result = SiteMeasurementManager.Create(doc, opts);
                            if (t.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit could not commit the site measurement sheets.");
                        }
                        catch
                        {
                            if (t.HasStarted() && t.GetStatus() != TransactionStatus.RolledBack) t.RollBack();
                            throw;
                        }
                    }

                    // Runs after the transaction is closed; Revit does not allow changing the
                    // active view while the document is being modified.
                    if (result != null && result.Sheets.Count > 0)
                    {
                        try { uiDoc.ActiveView = result.Sheets[0]; } catch { }
                    }

                    var count = result?.Sheets.Count ?? 0;
                    var warnings = result?.Warnings ?? new List<string>();
                    Dispatcher.Invoke(() =>
                    {
                        // No sheets and no warnings gives an error; any warnings give one list of
                        // the first ten plus "- ..." if there are more (12 warnings show 10 lines
                        // and "- ..."); sheets without warnings show no dialog. The window closes
                        // once any sheet exists.
                        if (count == 0 && warnings.Count == 0)
                            VELVERENDialog.ShowError("No site measurement sheets were created.", "Site Measurement");
                        else if (warnings.Count > 0)
                            VELVERENDialog.ShowWarning(
                                $"Created {count} site measurement sheet(s).\n\nNotes:\n - " + string.Join("\n - ", warnings.Take(10)) +
                                (warnings.Count > 10 ? "\n - ..." : ""),
                                "Site Measurement");
                        if (count > 0) Close();
                    });
                }
                catch (Exception ex)
                {
                    // Any exception, including the wrong-document check, is shown as an error and
                    // the dialog stays open with its state unchanged.
                    Dispatcher.Invoke(() => VELVERENDialog.ShowError(ex.Message, "Site Measurement"));
                }
                finally
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Always re-enables picking; the create button's state is recomputed from
                        // the current ticks.
                        _isCreating = false;
                        pickLineBtn.IsEnabled = true;
                        UpdateSelectionState();
                    });
                }
            });
        }

        private void CloseBtn_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

        private void FitViewBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Zero animation time, so the camera jumps straight to fit all the geometry.
            try { viewport.ZoomExtents(0); } catch { }
        }

        /// <summary>
        /// Parses the Tag of the selected ComboBoxItem as a positive integer: Tag "50" gives 50,
        /// while a missing, non-numeric or non-positive Tag falls back to 20.
        /// </summary>
        private int ReadScale()
        {
            try
            {
                var tag = (scaleBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
                if (int.TryParse(tag, out int v) && v > 0) return v;
            }
            catch { }
            return 20;
        }

        // ---------------------------------------------------------------- search / select
        private bool MatchesSearch(object value)
        {
            // An empty or whitespace query matches every item; otherwise the match is a
            // case-insensitive substring of Display, so "p1" matches "P12   Elbow".
            if (!(value is MeasureItem item)) return false;
            var q = searchBox?.Text?.Trim() ?? string.Empty;
            return q.Length == 0 || item.Display.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before these named controls
            // are assigned.
            if (elementList == null || selectAllBox == null) return;
            CollectionViewSource.GetDefaultView(_items).Refresh();
            UpdateSelectionState();
        }

        private void SelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool check = selectAllBox.IsChecked == true;
            // Only items visible under the current search are changed; hidden items keep their
            // ticks.
            foreach (var it in _items.Where(MatchesSearch)) it.IsSelected = check;
            UpdateSelectionState();
        }

        private void UpdateSelectionState()
        {
            // The select-all box reflects only visible items, but the create button counts ticks
            // on all items, hidden ones too.
            var visible = _items.Where(MatchesSearch).ToList();
            selectAllBox.IsEnabled = visible.Count > 0 && !_isCreating;
            selectAllBox.IsChecked = visible.Count > 0 && visible.All(i => i.IsSelected);
            createBtn.IsEnabled = !_isCreating && _items.Any(i => i.IsSelected);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes matter; the Id, Pcn and Product properties never raise the
            // event.
            if (e.PropertyName != nameof(MeasureItem.IsSelected)) return;
            if (!(sender is MeasureItem item)) return;
            if (_modelById.TryGetValue(item.Id, out var m))
                m.Material = m.BackMaterial = item.IsSelected ? RedMaterial : GrayMaterial;
            UpdateSelectionState();
        }

        // ---------------------------------------------------------------- 3D viewport
        private void BuildViewport(List<ElemMesh> meshes)
        {
            // Clearing the children also removes the old lights, which are added again below; the
            // two maps are cleared so they stay in step with the visuals.
            viewport.Children.Clear();
            _modelById.Clear();
            _idByVisual.Clear();

            foreach (var em in meshes)
            {
                var geo = new MeshGeometry3D();
                foreach (var p in em.Positions) geo.Positions.Add(p);
                foreach (var n in em.Normals) geo.Normals.Add(n);
                foreach (var idx in em.Indices) geo.TriangleIndices.Add(idx);
                // Freezing makes the mesh read-only, so WPF does not need to track changes to it.
                geo.Freeze();

                // Colour follows the item's current tick; a mesh without a matching item is drawn
                // gray.
                var isSel = _items.FirstOrDefault(it => it.Id == em.Id)?.IsSelected == true;
                var model = new GeometryModel3D(geo, isSel ? RedMaterial : GrayMaterial);
                model.BackMaterial = isSel ? RedMaterial : GrayMaterial;

                var visual = new ModelVisual3D { Content = model };
                viewport.Children.Add(visual);
                _modelById[em.Id] = model;
                _idByVisual[visual] = em.Id;
            }

            viewport.Children.Add(new DefaultLights());

            // Automatic best-fit once geometry is in place.
            Dispatcher.BeginInvoke(new Action(() => { try { viewport.ZoomExtents(0); } catch { } }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            // The hint shows only when no element produced any triangles.
            previewHint.Visibility = meshes.Count > 0
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }

        // Plain left-click picking toggles element (de)selection.
        private void Viewport_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _downPos = e.GetPosition(viewport);
        }

        private void Viewport_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var up = e.GetPosition(viewport);
            // Treat drags as gestures, not element picks.
            if (Math.Abs(up.X - _downPos.X) + Math.Abs(up.Y - _downPos.Y) > 4) return;

            // Helix's FindNearest reports the visual under the cursor; toggling IsSelected then
            // goes through Item_PropertyChanged, which recolours the mesh and refreshes the
            // buttons.
            if (viewport.FindNearest(up, out _, out _, out var hitVisual) &&
                hitVisual != null && _idByVisual.TryGetValue(hitVisual, out var id))
            {
                var it = _items.FirstOrDefault(i => i.Id == id);
                if (it != null) it.IsSelected = !it.IsSelected;
            }
        }

        // ---------------------------------------------------------------- geometry conversion
        private class ElemMesh
        {
            /// <summary>
            /// Positions and Normals are parallel lists with one entry per vertex; each group of
            /// three Indices points into them.
            /// </summary>
            public ElementId Id;
            public List<MediaPoint3D> Positions = new List<MediaPoint3D>();
            public List<MediaVector3D> Normals = new List<MediaVector3D>();
            public List<int> Indices = new List<int>();
        }

        /// <summary>
        /// Walk the elements' Revit geometry into triangle meshes (solid faces and meshes, recursing
        /// into instance geometry), collecting the overall bounds of the group.
        /// </summary>
        private static List<ElemMesh> ExtractMeshes(Document doc, IEnumerable<ElementId> ids, out MediaPoint3D center, out double radius)
        {
            var meshes = new List<ElemMesh>();
            // Bounds start at the opposite extremes, so the first vertex sets both min and max.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            var opts = new Options
            {
                DetailLevel = ViewDetailLevel.Medium,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false
            };

            foreach (var id in ids)
            {
                var el = doc.GetElement(id);
                GeometryElement ge = null;
                // Missing elements and elements whose geometry throws are skipped, and an element
                // whose geometry yields no triangles gets no mesh.
                try { ge = el?.get_Geometry(opts); } catch { }
                if (ge == null) continue;

                var em = new ElemMesh { Id = id };
                CollectGeometry(ge, em, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, ref any);
                if (em.Positions.Count > 0) meshes.Add(em);
            }

            if (any)
            {
                // Center is the box midpoint and radius is half its diagonal: a box 4 wide, 3 deep
                // and 0 high gives radius 0.5 × √(16+9+0) = 2.5.
                center = new MediaPoint3D((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
                double dx = maxX - minX, dy = maxY - minY, dz = maxZ - minZ;
                radius = 0.5 * Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            else
            {
                // With no vertices at all, a unit sphere at the origin is returned instead.
                center = new MediaPoint3D(0, 0, 0);
                radius = 1.0;
            }
            return meshes;
        }

        /// <summary>Recursively collect triangles + bounding box from a Revit geometry element.</summary>
        private static void CollectGeometry(GeometryElement ge, ElemMesh em, ref double minX, ref double minY, ref double minZ, ref double maxX, ref double maxY, ref double maxZ, ref bool any)
        {
            foreach (var obj in ge)
            {
                // Solids with no faces are skipped; each face is triangulated on its own, and a
                // face that fails to triangulate is dropped without affecting the others.
                if (obj is Solid solid && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        Mesh m = null;
                        try { m = face.Triangulate(); } catch { }
                        if (m != null) AddMesh(m, em, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, ref any);
                    }
                }
                else if (obj is GeometryInstance gi)
                {
                    // Nested instance geometry is flattened into the same ElemMesh, so one
                    // element's families and subcomponents form one model.
                    GeometryElement inst = null;
                    try { inst = gi.GetInstanceGeometry(); } catch { }
                    if (inst != null) CollectGeometry(inst, em, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, ref any);
                }
                else if (obj is Mesh m)
                {
                    AddMesh(m, em, ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, ref any);
                }
            }
        }

        /// <summary>Append one flat-shaded triangle mesh (per-triangle face normal) + grow the bounds.</summary>
        private static void AddMesh(Mesh m, ElemMesh em, ref double minX, ref double minY, ref double minZ, ref double maxX, ref double maxY, ref double maxZ, ref bool any)
        {
            // Vertices are not shared: each triangle adds three new positions carrying the same
            // normal, which gives flat shading and three vertices per triangle.
            int n = m.NumTriangles;
            for (int i = 0; i < n; i++)
            {
                MeshTriangle t = m.get_Triangle(i);
                XYZ a = t.get_Vertex(0), b = t.get_Vertex(1), c = t.get_Vertex(2);

                // The normal's direction follows the vertex winding; near-zero-area triangles with
                // a cross product length of 1e-9 or less get (0,0,1) so no division by zero
                // occurs.
                XYZ crossV = (b - a).CrossProduct(c - a);
                double len = crossV.GetLength();
                MediaVector3D normal = len > 1e-9
                    ? new MediaVector3D(crossV.X / len, crossV.Y / len, crossV.Z / len)
                    : new MediaVector3D(0, 0, 1);

                // The index of the first of this triangle's three new positions, so its indices
                // are baseIdx, baseIdx+1 and baseIdx+2.
                int baseIdx = em.Positions.Count;
                em.Positions.Add(new MediaPoint3D(a.X, a.Y, a.Z));
                em.Positions.Add(new MediaPoint3D(b.X, b.Y, b.Z));
                em.Positions.Add(new MediaPoint3D(c.X, c.Y, c.Z));
                em.Normals.Add(normal);
                em.Normals.Add(normal);
                em.Normals.Add(normal);
                em.Indices.Add(baseIdx);
                em.Indices.Add(baseIdx + 1);
                em.Indices.Add(baseIdx + 2);

                foreach (var p in new[] { a, b, c })
                {
                    // Set once any vertex is seen, which tells ExtractMeshes that the bounds are
                    // real.
                    any = true;
                    if (p.X < minX) minX = p.X; if (p.Y < minY) minY = p.Y; if (p.Z < minZ) minZ = p.Z;
                    if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y; if (p.Z > maxZ) maxZ = p.Z;
                }
            }
        }

        /// <summary>
        /// Built once and frozen, so every model shares these two instances; a tick toggles a model
        /// between them.
        /// </summary>
        private static readonly Material GrayMaterial = MakeMaterial(System.Windows.Media.Color.FromRgb(150, 156, 164));
        private static readonly Material RedMaterial = MakeMaterial(System.Windows.Media.Color.FromRgb(220, 40, 40));

        private static Material MakeMaterial(System.Windows.Media.Color c)
        {
            var mg = new MaterialGroup();
            mg.Children.Add(new DiffuseMaterial(new System.Windows.Media.SolidColorBrush(c)));
            // A dark gray specular layer with power 20 adds a highlight on top of the diffuse
            // colour.
            mg.Children.Add(new SpecularMaterial(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 60, 60)), 20));
            mg.Freeze();
            return mg;
        }

        // ---------------------------------------------------------------- model gather
        private static string ReadLineName(Element seed)
        {
            try
            {
                // Several parameters can share one name, so the first non-empty string one wins;
                // then the typed Read; otherwise the fixed name "Busbar Line", which is also used
                // if anything throws.
                foreach (var p in seed.GetParameters(BusbarParameterExtensions.ApiName(BusbarParameter.LineName)))
                {
                    if (p != null && p.StorageType == StorageType.String)
                    {
                        var s = p.AsString();
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                }
                var fallback = seed.Read<string>(BusbarParameter.LineName);
                if (!string.IsNullOrEmpty(fallback)) return fallback;
            }
            catch { }
            return "Busbar Line";
        }

        private static string ReadString(Element el, BusbarParameter p)
        {
            try
            {
                var s = el.Read<string>(p);
                // A blank value becomes null, and any other value is trimmed.
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            catch { return null; }
        }

        private static string ReadProduct(Element el)
        {
            // Product name first, then the family name of the instance's type, then the element's
            // own name.
            var pn = ReadString(el, BusbarParameter.GProductName);
            if (!string.IsNullOrEmpty(pn)) return pn;
            try { return (el as FamilyInstance)?.Symbol?.FamilyName ?? el.Name; }
            catch { return el.Name; }
        }

        private static int PcnSortKey(string pcn)
        {
            // "007" gives 7, while null, "" or "12A" give int.MaxValue and sort after every
            // number.
            return int.TryParse(pcn, out int v) ? v : int.MaxValue;
        }

        public class MeasureItem : INotifyPropertyChanged
        {
            private bool _isSelected;
            public ElementId Id { get; set; }
            public string Pcn { get; set; }
            public string Product { get; set; }
            /// <summary>
            /// Pcn "12" with Product "Elbow" shows "P12   Elbow"; blanks fall back to "P—" and
            /// "(busbar element)".
            /// </summary>
            public string Display => (string.IsNullOrWhiteSpace(Pcn) ? "P—" : "P" + Pcn) + "   " +
                                     (string.IsNullOrWhiteSpace(Product) ? "(busbar element)" : Product);
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Raises only on a real change, so setting the same value again does not
                    // recolour the mesh or refresh the buttons.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string n = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        private class LineElementFilter : ISelectionFilter
        {
            private readonly HashSet<ElementId> _allowed;
            public LineElementFilter(HashSet<ElementId> allowed) { _allowed = allowed; }
            /// <summary>
            /// Only elements whose id is in the line's set can be picked.
            /// </summary>
            public bool AllowElement(Element elem) => elem != null && _allowed.Contains(elem.Id);
            /// <summary>
            /// Returning false rejects every sub-element reference such as a face or an edge, so
            /// whole-element picks go through AllowElement alone.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
