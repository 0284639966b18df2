/*
 * Holds the bindable rows behind the mapping and route-end choices. Each RefTypeRow groups the
 * elements of one type with its chosen MappingOption, and each RouteEnd holds one open port with
 * its end-module choices. Both raise PropertyChanged only for their option lists and their
 * selection.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R27.Managers
{
    /// <summary>
    /// One entry in a row's option list; it can refer to either a product or a product group.
    /// </summary>
    public class MappingOption
    {
        public int Id { get; set; }
        public bool IsProductGroup { get; set; }
        public string DisplayName { get; set; }
        public override string ToString() => DisplayName;
        /// <summary>
        /// A product and a group can share an Id, so IsProductGroup is part of equality.
        /// </summary>
        public override bool Equals(object obj) => obj is MappingOption o && o.Id == Id && o.IsProductGroup == IsProductGroup;
        /// <summary>
        /// Consistent with Equals: it mixes the same two fields.
        /// </summary>
        public override int GetHashCode() => (Id * 397) ^ IsProductGroup.GetHashCode();
    }

    public class RefTypeRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Count is computed from ElementIds and raises no change notification when the list
        /// changes.
        /// </summary>
        public List<ElementId> ElementIds { get; set; } = new List<ElementId>(); public RefElementKind Kind { get; set; } public bool CanMapToDuct { get; set; } public string CategoryName { get; set; } public string TypeName { get; set; } public ElementId TypeId { get; set; } public int Count => ElementIds.Count;
        private System.Collections.ObjectModel.ObservableCollection<MappingOption> _availableOptions = new System.Collections.ObjectModel.ObservableCollection<MappingOption>();
        public System.Collections.ObjectModel.ObservableCollection<MappingOption> AvailableOptions { get => _availableOptions; set { _availableOptions = value; OnPropertyChanged(); } }
        /// <summary>
        /// Build reads this selection to decide which fitting rows are reductions.
        /// </summary>
        private MappingOption _selectedOption; public MappingOption SelectedOption { get => _selectedOption; set { _selectedOption = value; OnPropertyChanged(); } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class EndModuleOption { public int? ProductId { get; set; } public string DisplayName { get; set; } public EndModuleKind Kind { get; set; } }
    /// <summary>
    /// Points to one connector by element and PortId; the selected end-module option is kept in
    /// Selected.
    /// </summary>
    public class RouteEnd : INotifyPropertyChanged
    {
        public ElementId ElementId { get; set; } public int PortId { get; set; } public string Label { get; set; } public string ElementLabel { get; set; } public string Location { get; set; } public XYZ Point { get; set; }
        private System.Collections.ObjectModel.ObservableCollection<EndModuleOption> _options = new System.Collections.ObjectModel.ObservableCollection<EndModuleOption>();
        public System.Collections.ObjectModel.ObservableCollection<EndModuleOption> Options { get => _options; set { _options = value; OnPropertyChanged(); } }
        private EndModuleOption _selected;
        public EndModuleOption Selected { get => _selected; set { _selected = value; OnPropertyChanged(); } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
