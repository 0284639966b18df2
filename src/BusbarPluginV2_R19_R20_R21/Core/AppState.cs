using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// Process-wide flags that the App's document events set and the updaters and handlers read.
    /// </summary>
    public static class AppState
    {
        /// <summary>
        /// True while Revit opens, closes or switches documents (family editor included); the
        /// updaters skip their work meanwhile.
        /// </summary>
        public static bool IsDocumentTransitioning { get; set; }

        /// <summary>True between DocumentSynchronizing and DocumentSynchronized.</summary>
        public static bool IsSynchronizing { get; set; }

        /// <summary>A live project document; false for null, closed and family documents.</summary>
        public static bool IsProjectDocument(Document doc)
        {
            return doc != null && doc.IsValidObject && !doc.IsFamilyDocument;
        }
    }
}
