/*
 * Holds two bindable view-model classes. BusbarQuantityRow stores one row's column values by name
 * and the ids of its source elements. It also links to a parent and to children, with an expand
 * flag that raises PropertyChanged. BusbarPropertyEntry keeps a committed Value and an edited
 * DraftValue for one parameter and reports IsDirty when they differ. Commit and Revert copy one
 * value over the other. SetInitialValue loads a value without raising ValueChanged, so callers use
 * it to load data and the setters to record edits.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Linq;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class BusbarQuantityRow : INotifyPropertyChanged
    {
        public ElementId SampleElementId { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        public List<string> SourceElementIds { get; set; } = new List<string>();
        /// <summary>
        /// Computed on each read by joining with "|". For example, ["a","b"] gives "a|b" and an
        /// empty list gives "". Changing SourceElementIds raises no notification.
        /// </summary>
        public string UniqueIdsJoined => string.Join("|", SourceElementIds);
        public string RalHexColor { get; set; }

        // Hierachy
        public BusbarQuantityRow Parent { get; set; }
        public List<BusbarQuantityRow> Children { get; set; } = new List<BusbarQuantityRow>();

        /// <summary>
        /// IsChild depends only on Parent being set and never checks whether the parent's Children
        /// list contains this row.
        /// </summary>
        public bool IsChild => Parent != null;
        /// <summary>
        /// True only for two or more children, so a row with exactly one child reports false.
        /// </summary>
        public bool HasChildren => Children.Count > 1;

        private bool _isExpanded;
        /// <summary>
        /// IsExpanded is the only property of this class that notifies. The early return keeps a
        /// repeated assignment from raising PropertyChanged.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Get(string columnName)
        {
            // A missing column gives an empty string instead of throwing. A key that is present
            // but holds null returns null.
            if (!Values.TryGetValue(columnName, out var raw)) return string.Empty;
            return raw;
        }
    }

    public class BusbarPropertyEntry : INotifyPropertyChanged
    {
        private string _value = string.Empty;

        public string GroupName { get; set; }
        public int GroupOrder { get; set; }
        public string ParameterName { get; set; }
        public string DisplayName { get; set; }
        public StorageType Storage { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsYesNo { get; set; }

        public string Value
        {
            get => _value;
            set
            {
                // Order matters in this setter. Value is notified first. DraftValue then follows
                // the new value only if it still equals the old one, which means it was not
                // edited. For example, Value "A", draft "A", set "B": the draft becomes "B" and
                // IsDirty is false. With draft "C", it stays "C" and IsDirty is true. ValueChanged
                // fires last, with the old value.
                if (_value == value) return;
                var old = _value;
                _value = value;
                OnPropertyChanged(nameof(Value));
                if (string.Equals(_draftValue, old, StringComparison.Ordinal))
                {
                    _draftValue = value;
                    OnPropertyChanged(nameof(DraftValue));
                }
                OnPropertyChanged(nameof(IsDirty));
                ValueChanged?.Invoke(this, old);
            }
        }

        private string _draftValue = string.Empty;
        public string DraftValue
        {
            get => _draftValue;
            set
            {
                if (_draftValue == value) return;
                _draftValue = value;
                OnPropertyChanged(nameof(DraftValue));
                OnPropertyChanged(nameof(IsDirty));
            }
        }

        /// <summary>
        /// Read-only entries are never dirty. Null and empty are treated as equal, so null against
        /// "" is not dirty.
        /// </summary>
        public bool IsDirty =>
            !IsReadOnly && !string.Equals(_draftValue ?? string.Empty, _value ?? string.Empty, StringComparison.Ordinal);

        public void Commit()
        {
            // Commit goes through the Value setter, so ValueChanged fires with the old value.
            // Because the draft differs from the old value, the draft is kept and IsDirty becomes
            // false. If nothing was edited, the setter returns early and nothing fires.
            if (IsReadOnly) return;
            Value = _draftValue;
        }

        // Atmest rediģēšanu:
        public void Revert()
        {
            // Revert assigns through DraftValue so DraftValue and IsDirty are notified. Value is
            // not touched and ValueChanged is not raised.
            DraftValue = _value;
        }

        /// <summary>
        /// Receives the entry and its previous value. Only the Value setter raises it, on an actual
        /// change, and that includes Commit.
        /// </summary>
        public event Action<BusbarPropertyEntry, string> ValueChanged;

        /// <summary>
        /// Writes the backing fields directly, so ValueChanged does not fire and any pending draft
        /// is discarded. Null is stored as an empty string, and all three bindable properties are
        /// then notified.
        /// </summary>
        public void SetInitialValue(string raw)
        {
            _value = raw ?? string.Empty;
            _draftValue = _value;
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(DraftValue));
            OnPropertyChanged(nameof(IsDirty));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    
}
