// Stand-in for Autodesk Revit's RevitAPI.dll (Document): own code written from the add-in's callers.
// Elements live in a dictionary by id; ids increase. Changes are recorded in a plain undo log that
// Transaction/SubTransaction/TransactionGroup roll back, and in change sets the updaters read at commit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        internal readonly SortedDictionary<int, Element> Elements = new SortedDictionary<int, Element>();
        int _nextId = 100000;
        internal readonly List<Action> UndoLog = new List<Action>();
        internal readonly HashSet<ElementId> Added = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> Modified = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> DeletedIds = new HashSet<ElementId>();
        internal Transaction OpenTransaction;
        internal TransactionGroup OpenGroup;
        bool _closed;

        // stand-in only: documents are made by Application.NewProjectDocument / NewFamilyDocument / OpenDocumentFile.
        internal Document(Application app, string title, string pathName, bool isFamily)
        {
            Application = app; Title = title; PathName = pathName ?? ""; IsFamilyDocument = isFamily;
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            FamilyCreate = new Autodesk.Revit.Creation.FamilyItemFactory(this);
            ParameterBindings = new BindingMap(this);
            if (isFamily) FamilyManager = new FamilyManager(this);
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        public bool IsFamilyDocument { get; }
        public bool IsWorkshared { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsModified { get; internal set; }
        public bool IsModifiable => OpenTransaction != null;
        public bool IsValidObject => !_closed;
        public Settings Settings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate { get; }
        public FamilyManager FamilyManager { get; }
        public BindingMap ParameterBindings { get; }

        // stand-in only: the view a UIDocument shows; settable by hosts/tests.
        public View ActiveView { get; set; }

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            return Elements.TryGetValue(id.IntegerValue, out var e) ? e : null;
        }
        public Element GetElement(string uniqueId) => Elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var result = new List<ElementId>();
            var queue = new Queue<ElementId>(ids ?? new List<ElementId>());
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                var e = GetElement(id);
                if (e == null || result.Contains(id)) continue;
                foreach (var d in DependentsOf(e)) queue.Enqueue(d);
                result.Add(id);
                Remove(e);
            }
            if (result.Count == 0 && ids != null && ids.Count > 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            return result;
        }

        /// <summary>
        /// The body is empty, so nothing is recomputed here, whereas Revit's Regenerate updates the
        /// model's derived geometry and parameter values after changes.
        /// </summary>
        public void Regenerate() { }

        public Units GetUnits() => _units ?? (_units = new Units(UnitSystem.Metric));
        public void SetUnits(Units units) { _units = units; }
        Units _units;

        /// <summary>
        /// saveModified is ignored: nothing is saved and the result is always true, whereas Revit
        /// saves a modified document before closing when saveModified is true.
        /// </summary>
        public bool Close(bool saveModified)
        {
            _closed = true;
            Application?.CloseDocument(this);
            return true;
        }
        public void SaveAs(string path) { SaveAs(path, null); }
        /// <summary>
        /// The options are ignored, so no check is made for an existing file, unlike Revit, which
        /// throws when the file exists and OverwriteExistingFile is not set; a project document is
        /// only renamed here, and only a family document goes to FamilyFile.Save.
        /// </summary>
        public void SaveAs(string path, SaveAsOptions options)
        {
            PathName = path; Title = System.IO.Path.GetFileNameWithoutExtension(path); IsModified = false;
            // As in Revit, a family saved under another file name takes that name.
            if (IsFamilyDocument) { FamilyManager.FamilyName = Title; FamilyFile.Save(this, path); }
        }

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            DefaultTypes.TryGetValue(group, out var id);
            return id ?? ElementId.InvalidElementId;
        }
        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId id) { DefaultTypes[group] = id; }
        internal readonly Dictionary<ElementTypeGroup, ElementId> DefaultTypes = new Dictionary<ElementTypeGroup, ElementId>();

        public void Dispose() { }
        public override string ToString() => Title;

        // ---- stand-in internals ----

        // Adds an element to the document (new id), recording it for undo and for updaters.
        internal T Register<T>(T e) where T : Element
        {
            e.Document = this;
            e.Id = new ElementId(_nextId++);
            e.Deleted = false;
            Elements[e.Id.IntegerValue] = e;
            Added.Add(e.Id);
            IsModified = true;
            UndoLog.Add(() => { Elements.Remove(e.Id.IntegerValue); e.Deleted = true; Added.Remove(e.Id); });
            return e;
        }

        internal void Remove(Element e)
        {
            Elements.Remove(e.Id.IntegerValue);
            e.Deleted = true;
            e.OnDeleted();
            if (!Added.Remove(e.Id)) DeletedIds.Add(e.Id);
            Modified.Remove(e.Id);
            IsModified = true;
            UndoLog.Add(() => { Elements[e.Id.IntegerValue] = e; e.Deleted = false; DeletedIds.Remove(e.Id); });
        }

        // Records that an element changed; undo restores the old state.
        internal void Touch(Element e, Action undo)
        {
            if (e == null || e.Document != this || e.Id == ElementId.InvalidElementId) return;
            if (!Added.Contains(e.Id)) Modified.Add(e.Id);
            IsModified = true;
            if (undo != null) UndoLog.Add(undo);
        }

        internal void RecordUndo(Action undo) { if (undo != null) UndoLog.Add(undo); }

        internal void Undo(int toCount)
        {
            for (int i = UndoLog.Count - 1; i >= toCount; i--) UndoLog[i]();
            if (UndoLog.Count > toCount) UndoLog.RemoveRange(toCount, UndoLog.Count - toCount);
        }

        // Elements that go away with e: its types/symbols, instances of a type, view-owned elements, sub-components.
        internal List<ElementId> DependentsOf(Element e)
        {
            var list = new List<ElementId>();
            foreach (var x in Elements.Values)
            {
                if (x == e) continue;
                if (x.TypeIdValue == e.Id || x.OwnerViewId == e.Id
                    || (x is FamilySymbol s && s.Family == e)
                    || (x is FamilyInstance fi && (fi.Host == e || fi.SuperComponent == e))
                    || (x is Viewport vp && vp.ViewId == e.Id) || (x is ScheduleSheetInstance si && si.ScheduleId == e.Id))
                    list.Add(x.Id);
            }
            return list;
        }

        internal IEnumerable<Parameter> BoundParameters(Element e) => ParameterBindings.ParametersFor(e);

        internal IEnumerable<T> OfType<T>() where T : Element => Elements.Values.OfType<T>();
    }

    public class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

    public enum ElementTypeGroup { DuctType, PipeType, TextNoteType, ViewType3D }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path;
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
    }

    public class OpenOptions { }

    public class SaveAsOptions { public bool OverwriteExistingFile { get; set; } }
}
