// Stand-in for Autodesk Revit's RevitAPI.dll (dynamic model update: IUpdater, UpdaterRegistry, UpdaterData, ChangeType):
// own code written from the add-in's callers. Registered, enabled updaters whose triggers match the elements
// added/modified/deleted in a transaction run at Transaction.Commit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(Guid guid) { Guid = guid; }
        internal Guid Guid;
        public override bool Equals(object obj) => obj is AddInId a && a.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid guid) { AddInId = addInId; Guid = guid; }
        internal readonly AddInId AddInId;
        internal readonly Guid Guid;
        public override bool Equals(object obj) => obj is UpdaterId u && u.Guid == Guid && Equals(u.AddInId, AddInId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    /// <summary>
    /// Only two priorities exist here. Revit's ChangePriority has more members, such as Annotations
    /// and Views.
    /// </summary>
    public enum ChangePriority
    {
        GridsLevelsReferencePlanes = 0, MEPSystems = 10,
    }

    public class ChangeType
    {
        internal enum Kind { Any, Addition, Deletion }
        internal readonly Kind K;
        internal readonly ElementId ParameterId;
        internal ChangeType(Kind k, ElementId parameterId = null) { K = k; ParameterId = parameterId; }
        internal virtual bool Matches(bool added, bool modified, bool deleted) =>
            K == Kind.Addition ? added : K == Kind.Deletion ? deleted : K == Kind.Any ? added || modified || deleted : modified;
    }

    public partial class Element
    {
        public static ChangeType GetChangeTypeElementAddition() => new ChangeType(ChangeType.Kind.Addition);
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    public class UpdaterData
    {
        readonly Document _doc;
        readonly ICollection<ElementId> _added, _modified, _deleted;
        internal UpdaterData(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        { _doc = doc; _added = added; _modified = modified; _deleted = deleted; }
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
    }

    public static class UpdaterRegistry
    {
        class Entry
        {
            public IUpdater Updater; public Document Doc; public bool Enabled = true; public bool Optional;
            public readonly List<(ElementFilter filter, ChangeType change, Document doc)> Triggers = new List<(ElementFilter, ChangeType, Document)>();
        }
        static readonly List<Entry> Entries = new List<Entry>();
        static Entry Find(UpdaterId id) => Entries.FirstOrDefault(e => Equals(e.Updater.GetUpdaterId(), id));

        public static void RegisterUpdater(IUpdater updater) => RegisterUpdater(updater, null, false);
        public static void RegisterUpdater(IUpdater updater, Document document, bool isOptional)
        {
            if (updater == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("updater");
            if (Find(updater.GetUpdaterId()) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is already registered.");
            Entries.Add(new Entry { Updater = updater, Doc = document, Optional = isOptional });
        }
        public static void UnregisterUpdater(UpdaterId id) => Entries.Remove(Find(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered."));
        public static bool IsUpdaterRegistered(UpdaterId id) => Find(id) != null;
        public static bool IsUpdaterEnabled(UpdaterId id) => Find(id)?.Enabled ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.");
        public static void EnableUpdater(UpdaterId id) => (Find(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.")).Enabled = true;
        public static void DisableUpdater(UpdaterId id) => (Find(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.")).Enabled = false;
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) => AddTrigger(id, null, filter, change);
        public static void AddTrigger(UpdaterId id, Document document, ElementFilter filter, ChangeType change)
            => (Find(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is not registered.")).Triggers.Add((filter, change, document));

        // Called at Transaction.Commit: each matching updater runs once, in ChangePriority order.
        internal static void RunUpdaters(Document doc)
        {
            var added = doc.Added.ToList(); var modified = doc.Modified.ToList(); var deleted = doc.DeletedIds.ToList();
            if (added.Count + modified.Count + deleted.Count == 0) return;
            foreach (var e in Entries.Where(x => x.Enabled && (x.Doc == null || x.Doc == doc)).OrderBy(x => x.Updater.GetChangePriority()).ToList())
            {
                var a = new HashSet<ElementId>(); var m = new HashSet<ElementId>(); var d = new HashSet<ElementId>();
                foreach (var (filter, change, tdoc) in e.Triggers)
                {
                    if (tdoc != null && tdoc != doc) continue;
                    if (change.Matches(true, false, false)) foreach (var id in added) if (filter.PassesFilter(doc, id)) a.Add(id);
                    if (change.Matches(false, true, false)) foreach (var id in modified) if (filter.PassesFilter(doc, id)) m.Add(id);
                    if (change.Matches(false, false, true)) foreach (var id in deleted) d.Add(id);
                }
                if (a.Count + m.Count + d.Count == 0) continue;
                e.Updater.Execute(new UpdaterData(doc, a, m, d));
            }
        }
    }
}
