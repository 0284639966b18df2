// Stand-in for Autodesk Revit's RevitAPI.dll (Autodesk.Revit.DB.Events event arguments):
// own code written from the add-in's callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum DocumentType { Project = 0, Family = 1, Template = 2, Other = 3 }

    public class RevitAPIEventArgs : EventArgs
    {
        public bool Cancellable { get; internal set; }
        public bool IsCancellable() => Cancellable;
        public bool IsValidObject => true;
    }

    public class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
        internal bool Cancelled;
        public void Cancel() { if (Cancellable) Cancelled = true; }
        public bool IsCancelled() => Cancelled;
    }

    public class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
        public RevitAPIEventStatus Status { get; internal set; } = RevitAPIEventStatus.Succeeded;
    }

    public class RevitAPIPreDocEventArgs : RevitAPIPreEventArgs { public Document Document { get; internal set; } }
    public class RevitAPIPostDocEventArgs : RevitAPIPostEventArgs { public Document Document { get; internal set; } }

    public class ApplicationInitializedEventArgs : RevitAPIEventArgs { }

    public class DocumentOpeningEventArgs : RevitAPIPreEventArgs
    {
        public string PathName { get; internal set; }
        public DocumentType DocumentType { get; internal set; }
    }
    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs { }
    public class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs { }
    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs { public int DocumentId { get; internal set; } }
    public class DocumentClosedEventArgs : RevitAPIPostEventArgs { public int DocumentId { get; internal set; } }
    public class DocumentSynchronizingWithCentralEventArgs : RevitAPIPreDocEventArgs
    {
        public string Location { get; internal set; } = "";
        public string Comments { get; internal set; } = "";
    }
    public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs { }
    public class DocumentSavingEventArgs : RevitAPIPreDocEventArgs { }
    public class DocumentSavedEventArgs : RevitAPIPostDocEventArgs { }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        readonly Document _doc; readonly ICollection<ElementId> _a, _m, _d;
        internal DocumentChangedEventArgs(Document doc, ICollection<ElementId> a, ICollection<ElementId> m, ICollection<ElementId> d, IList<string> names)
        { _doc = doc; _a = a; _m = m; _d = d; Names = names; }
        internal IList<string> Names;
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _a;
        public ICollection<ElementId> GetModifiedElementIds() => _m;
        public ICollection<ElementId> GetDeletedElementIds() => _d;
        public IList<string> GetTransactionNames() => Names;
    }
}
