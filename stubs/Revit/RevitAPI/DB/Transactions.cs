// Stand-in for Autodesk Revit's RevitAPI.dll (Transaction, SubTransaction, TransactionGroup, failure handling):
// own code written from the add-in's callers. RollBack undoes, through the document's undo log, what was
// created, deleted or set since Start. At Commit, failures posted with Document.PostFailure go through the
// transaction's IFailuresPreprocessor, then the registered updaters run.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
    public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, WaitForUserInput = 2, ProceedWithRollBack = 3 }
    public enum FailureResolutionType { Invalid = -1, Default = 0, MoveElements = 1, DeleteElements = 2, DetachElements = 3, FixElements = 4, UnlockConstraints = 5, SkipElements = 6, SaveDocument = 7, ShowElements = 8, CreateElements = 9, SetValue = 10, QuitEditMode = 11, Others = 12 }

    public class Transaction : IDisposable
    {
        readonly Document _doc;
        int _mark;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _doc = document; Name = name; }

        public string Name { get; private set; }
        public bool IsValidObject => true;
        public string GetName() => Name;
        public void SetName(string name) { Name = name; }
        public TransactionStatus GetStatus() => _status;
        // Started until committed or rolled back; an ended transaction may be started again.
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { _options = options; }

        public TransactionStatus Start() => Start(Name);
        public TransactionStatus Start(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The transaction's name can not be empty.");
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction started already and has not been completed yet.");
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet, or the document is in a state in which it cannot start a new transaction.");
            if (_doc.IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
            Name = name;
            _doc.OpenTransaction = this;
            _mark = _doc.UndoLog.Count;
            _doc.Added.Clear(); _doc.Modified.Clear(); _doc.DeletedIds.Clear(); _doc.Failures.Clear();
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit() => Commit(_options);
        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet (or has already been finished).");
            UpdaterRegistry.RunUpdaters(_doc);
            if (!FailuresAccessor.Process(_doc, options ?? _options, this))
                return RollBackInternal();
            _doc.OpenTransaction = null;
            if (_doc.GroupDepth == 0) _doc.UndoLog.Clear();
            _status = TransactionStatus.Committed;
            _options.TransactionFinalizer?.OnCommitted(_doc, Name);
            return _status;
        }

        public TransactionStatus RollBack() => RollBack(_options);
        /// <summary>
        /// The options argument is ignored here, and the rollback always runs with no failure
        /// handling. Revit handles the rollback's failures with the options passed.
        /// </summary>
        public TransactionStatus RollBack(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet (or has already been finished).");
            return RollBackInternal();
        }

        TransactionStatus RollBackInternal()
        {
            _doc.Undo(_mark);
            _doc.Failures.Clear();
            _doc.OpenTransaction = null;
            _status = TransactionStatus.RolledBack;
            _options.TransactionFinalizer?.OnRolledBack(_doc, Name);
            return _status;
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBackInternal(); }
    }

    public class SubTransaction : IDisposable
    {
        readonly Document _doc;
        int _mark;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public SubTransaction(Document document) { _doc = document; }
        public bool IsValidObject => true;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be active inside an open Transaction.");
            if (_status != TransactionStatus.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            _mark = _doc.UndoLog.Count;
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            return _status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _doc.Undo(_mark);
            return _status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        readonly Document _doc;
        int _mark;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { _doc = document; Name = name; }
        public string Name { get; private set; }
        public bool IsValidObject => true;
        public bool IsFailureHandlingForcedModal { get; set; }
        public string GetName() => Name;
        public void SetName(string name) { Name = name; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public TransactionStatus Start() => Start(Name);
        public TransactionStatus Start(string name)
        {
            if (_status != TransactionStatus.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started while a transaction is open.");
            Name = name;
            _mark = _doc.UndoLog.Count;
            _doc.GroupDepth++;
            return _status = TransactionStatus.Started;
        }
        TransactionStatus End(TransactionStatus s)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction inside the group is still open.");
            if (s == TransactionStatus.RolledBack) _doc.Undo(_mark);
            _doc.GroupDepth--;
            if (_doc.GroupDepth == 0) _doc.UndoLog.Clear();
            return _status = s;
        }
        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        /// <summary>
        /// Assimilate behaves exactly as Commit here. In Revit, Assimilate merges the group's
        /// transactions into one undo item under the group's name, while Commit keeps them as
        /// separate items.
        /// </summary>
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public void Dispose() { if (_status == TransactionStatus.Started && _doc.OpenTransaction == null) RollBack(); }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public interface ITransactionFinalizer
    {
        void OnCommitted(Document document, string strTransactionName);
        void OnRolledBack(Document document, string strTransactionName);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        internal ITransactionFinalizer TransactionFinalizer;
        internal bool ClearAfterRollbackValue;
        internal bool ForcedModalHandlingValue = true;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessor;
        public FailureHandlingOptions SetClearAfterRollback(bool v) { ClearAfterRollbackValue = v; return this; }
        public bool GetClearAfterRollback() => ClearAfterRollbackValue;
        public FailureHandlingOptions SetForcedModalHandling(bool v) { ForcedModalHandlingValue = v; return this; }
        public bool GetForcedModalHandling() => ForcedModalHandlingValue;
        /// <summary>
        /// The value is dropped here and no setting is kept, whereas Revit records whether
        /// mini-warnings are delayed.
        /// </summary>
        public FailureHandlingOptions SetDelayedMiniWarnings(bool v) => this;
        public FailureHandlingOptions SetTransactionFinalizer(ITransactionFinalizer f) { TransactionFinalizer = f; return this; }
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is FailureDefinitionId f && f.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class FailureMessage
    {
        /// <summary>
        /// With this constructor the message has an empty description and Warning severity. In
        /// Revit both come from the failure definition registered under the id.
        /// </summary>
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        // stand-in only: a failure with its text and severity (real failures come from Revit's registry).
        public FailureMessage(string description, FailureSeverity severity) { Id = new FailureDefinitionId(Guid.NewGuid()); Description = description; Severity = severity; }
        public FailureDefinitionId Id { get; }
        internal string Description = "";
        internal FailureSeverity Severity = FailureSeverity.Warning;
        internal List<ElementId> Failing = new List<ElementId>();
        public FailureMessage SetFailingElement(ElementId id) { Failing.Add(id); return this; }
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { Failing.AddRange(ids); return this; }
        public string GetDescriptionText() => Description;
        public FailureSeverity GetSeverity() => Severity;
    }

    public partial class Document
    {
        internal readonly List<FailureMessage> Failures = new List<FailureMessage>();
        internal int GroupDepth;
        public FailureMessageKey PostFailure(FailureMessage message) { Failures.Add(message); return new FailureMessageKey(); }
    }

    public class FailureMessageKey { }

    public class FailureMessageAccessor
    {
        internal readonly FailureMessage Message;
        internal FailureMessageAccessor(FailureMessage m) { Message = m; }
        public FailureSeverity GetSeverity() => Message.Severity;
        public string GetDescriptionText() => Message.Description;
        public FailureDefinitionId GetFailureDefinitionId() => Message.Id;
        public ICollection<ElementId> GetFailingElementIds() => Message.Failing.ToList();
        public ICollection<ElementId> GetAdditionalElementIds() => new List<ElementId>();
        /// <summary>
        /// No failure ever has a resolution here, so the resolution queries report none and
        /// SetCurrentResolutionType does nothing. In Revit these follow the resolutions declared on
        /// the failure definition.
        /// </summary>
        public bool HasResolutions() => false;
        public bool HasResolutionOfType(FailureResolutionType type) => false;
        public FailureResolutionType GetCurrentResolutionType() => FailureResolutionType.Invalid;
        public void SetCurrentResolutionType(FailureResolutionType type) { }
    }

    public class FailuresAccessor
    {
        readonly Document _doc;
        readonly Transaction _tx;
        internal FailuresAccessor(Document doc, Transaction tx) { _doc = doc; _tx = tx; }
        public Document GetDocument() => _doc;
        public string GetTransactionName() => _tx?.Name ?? "";
        public IList<FailureMessageAccessor> GetFailureMessages() => _doc.Failures.Select(f => new FailureMessageAccessor(f)).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => GetFailureMessages().Where(f => f.GetSeverity() == severity).ToList();
        public FailureSeverity GetSeverity() => _doc.Failures.Count == 0 ? FailureSeverity.None : _doc.Failures.Max(f => f.Severity);
        public void DeleteWarning(FailureMessageAccessor f) { if (f.GetSeverity() == FailureSeverity.Warning) _doc.Failures.Remove(f.Message); }
        public void DeleteAllWarnings() => _doc.Failures.RemoveAll(f => f.Severity == FailureSeverity.Warning);
        /// <summary>
        /// The message is only removed here, and no resolution runs. Revit applies the failure's
        /// current resolution, which can change the model.
        /// </summary>
        public void ResolveFailure(FailureMessageAccessor f) { _doc.Failures.Remove(f.Message); }
        public void ResolveFailures(IList<FailureMessageAccessor> fs) { foreach (var f in fs) ResolveFailure(f); }
        public bool IsTransactionBeingCommitted() => true;
        public bool IsPending() => false;
        public FailureHandlingOptions GetFailureHandlingOptions() => _tx?.GetFailureHandlingOptions();

        // Runs the preprocessor; false means the transaction rolls back. Remaining errors roll back (no user to ask).
        internal static bool Process(Document doc, FailureHandlingOptions options, Transaction tx)
        {
            if (doc.Failures.Count == 0) return true;
            var acc = new FailuresAccessor(doc, tx);
            var pre = options?.Preprocessor;
            if (pre != null && pre.PreprocessFailures(acc) == FailureProcessingResult.ProceedWithRollBack) return false;
            var ok = doc.Failures.All(f => f.Severity == FailureSeverity.Warning);
            doc.Failures.Clear();
            return ok;
        }
    }
}
