// Stand-in for Autodesk Revit's RevitAPI.dll (Autodesk.Revit.ApplicationServices: Application, ControlledApplication):
// own code written from the add-in's callers. Documents are made in memory; events are real C# events that a
// host or a test raises through the stand-in-only Raise... methods (opening/closing a document raises its own).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application : IDisposable
    {
        internal readonly List<DB.Document> OpenDocuments = new List<DB.Document>();
        int _projectCount, _familyCount;

        // stand-in only: Revit makes the application object itself.
        public Application() { Create = new Autodesk.Revit.Creation.Application(); }

        public string VersionNumber { get; set; } = "2021";
        public double ShortCurveTolerance => 0.00256;
        public Autodesk.Revit.Creation.Application Create { get; }
        // stand-in only: set by the host for the add-in it runs (UIControlledApplication.ActiveAddInId reads it too).
        public AddInId ActiveAddInId { get; set; } = new AddInId(Guid.Empty);

        public string SharedParametersFilename { get; set; } = "";

        public DefinitionFile OpenSharedParameterFile()
        {
            var path = SharedParametersFilename;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            return DefinitionFile.Load(path);
        }

        public void WriteJournalComment(string comment, bool timeStamp) { JournalComments.Add(comment); }
        // stand-in only: comments written to the journal.
        public List<string> JournalComments { get; } = new List<string>();

        // stand-in only (real in Revit, where it reads a template): an empty project with one level, duct/pipe types and system types.
        public DB.Document NewProjectDocument(string templateFileName)
        {
            var doc = new DB.Document(this, "Project" + (++_projectCount), "", false);
            doc.Settings.Categories.GetHashCode();
            Seed(doc);
            AddDocument(doc);
            DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs { Document = doc });
            return doc;
        }

        public DB.Document NewProjectDocument(UnitSystem unitSystem)
        {
            var doc = NewProjectDocument((string)null);
            doc.SetUnits(new Units(unitSystem));
            return doc;
        }

        // An empty family document.
        public DB.Document NewFamilyDocument(string templateFileName)
        {
            var doc = new DB.Document(this, "Family" + (++_familyCount), "", true);
            doc.FamilyManager.FamilyName = doc.Title;
            doc.FamilyManager.FromData(new FamilyData { FamilyName = doc.Title });
            doc.SeedFamilyDocument();
            AddDocument(doc);
            DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs { Document = doc });
            return doc;
        }

        public DB.Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) => OpenDocumentFile(modelPath.Path);

        // A stand-in family file opens as a family document; any other file as an empty project named after it.
        public DB.Document OpenDocumentFile(string fileName)
        {
            if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file does not exist: " + fileName);
            FamilyData data = null;
            try { data = FamilyData.Read(fileName); } catch { }
            var opening = new DocumentOpeningEventArgs { PathName = fileName, DocumentType = data != null ? DocumentType.Family : DocumentType.Project };
            DocumentOpening?.Invoke(this, opening);
            DB.Document doc;
            if (data != null)
            {
                doc = new DB.Document(this, Path.GetFileNameWithoutExtension(fileName), fileName, true);
                doc.FamilyManager.FromData(data);
                doc.SeedFamilyDocument();
            }
            else
            {
                doc = new DB.Document(this, Path.GetFileNameWithoutExtension(fileName), fileName, false);
                Seed(doc);
            }
            doc.IsModified = false;
            AddDocument(doc);
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs { Document = doc });
            return doc;
        }

        public void Dispose() { }

        static void Seed(DB.Document doc)
        {
            var lvl = Level.Create(doc, 0); lvl.Name = "Level 1";
            var rect = doc.Register(new DuctType { Shape = ConnectorProfileType.Rectangular, CategoryValue = BuiltInCategory.OST_DuctCurves });
            rect.Name = "Default";
            var round = doc.Register(new DuctType { Shape = ConnectorProfileType.Round, CategoryValue = BuiltInCategory.OST_DuctCurves });
            round.Name = "Round Default";
            doc.SetDefaultElementTypeId(ElementTypeGroup.DuctType, rect.Id);
            MechanicalSystemType.Create(doc, MEPSystemClassification.SupplyAir, "Supply Air");
            MechanicalSystemType.Create(doc, MEPSystemClassification.ReturnAir, "Return Air");
            var pipe = doc.Register(new PipeType { CategoryValue = BuiltInCategory.OST_PipeCurves });
            pipe.Name = "Default";
            doc.SetDefaultElementTypeId(ElementTypeGroup.PipeType, pipe.Id);
            var pst = doc.Register(new PipingSystemType { SystemClassification = MEPSystemClassification.DomesticColdWater, CategoryValue = BuiltInCategory.OST_PipingSystem });
            pst.Name = "Domestic Cold Water";
            doc.SeedProjectDocument();
            doc.IsModified = false;
        }

        internal void AddDocument(DB.Document doc) { if (!OpenDocuments.Contains(doc)) OpenDocuments.Add(doc); }

        internal void CloseDocument(DB.Document doc)
        {
            var closing = new DocumentClosingEventArgs { Document = doc, DocumentId = doc.GetHashCode() };
            DocumentClosing?.Invoke(this, closing);
            OpenDocuments.Remove(doc);
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs { DocumentId = closing.DocumentId });
        }

        // ---- events ----
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        // stand-in only: a host raises it once start-up is over.
        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
    }

    // The application as seen from OnStartup (UIControlledApplication.ControlledApplication): same data and events.
    public class ControlledApplication
    {
        // stand-in only: wraps the host's Application.
        public ControlledApplication(Application application) { App = application; }
        internal Application App;
        public string VersionNumber => App.VersionNumber;

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized { add => App.ApplicationInitialized += value; remove => App.ApplicationInitialized -= value; }
        // stand-in only: a host raises it once start-up is over (the sender is the Application, as in Revit).
        public void RaiseApplicationInitialized() => App.RaiseApplicationInitialized();

        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening { add => App.DocumentOpening += value; remove => App.DocumentOpening -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => App.DocumentOpened += value; remove => App.DocumentOpened -= value; }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add => App.DocumentClosing += value; remove => App.DocumentClosing -= value; }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add => App.DocumentClosed += value; remove => App.DocumentClosed -= value; }
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral { add => App.DocumentSynchronizingWithCentral += value; remove => App.DocumentSynchronizingWithCentral -= value; }
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral { add => App.DocumentSynchronizedWithCentral += value; remove => App.DocumentSynchronizedWithCentral -= value; }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        // Views and other seeds live with the view classes (views files); these hooks let them add theirs.
        partial void SeedViews();
        partial void SeedFamilyViews();
        internal void SeedProjectDocument() { SeedViews(); }
        internal void SeedFamilyDocument()
        {
            foreach (var cd in FamilyManager.Source?.Connectors ?? new List<ConnectorData>())
                Register(new ConnectorElement { Data = cd, CategoryValue = BuiltInCategory.OST_GenericModel });
            SeedFamilyViews();
            UndoLog.Clear(); Added.Clear();
            IsModified = false;
        }
    }
}
