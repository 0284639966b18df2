// Stand-in for Autodesk Revit's RevitAPI.dll (Autodesk.Revit.DB.Events event arguments):
// own code written from the add-in's callers.
using System;

namespace Autodesk.Revit.DB.Events
{
    public enum DocumentType { Project = 0, Family = 1 }

    public class RevitAPIEventArgs : EventArgs { }

    public class RevitAPIPreEventArgs : RevitAPIEventArgs { }

    public class RevitAPIPostEventArgs : RevitAPIEventArgs { }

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
    public class DocumentSynchronizingWithCentralEventArgs : RevitAPIPreDocEventArgs { }
    public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostDocEventArgs { }
}
