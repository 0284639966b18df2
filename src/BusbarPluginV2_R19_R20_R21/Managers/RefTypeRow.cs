/*
 * One row of element types, grouped by kind, category and type, that holds the Ids of its elements
 * and the mapping options offered for it. Only AvailableOptions and SelectedOption raise
 * PropertyChanged, so a bound view refreshes only when one of those is replaced.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    public class RefTypeRow : INotifyPropertyChanged
    {
        public RefElementKind Kind { get; set; }
        public bool CanMapToDuct { get; set; }

        public string CategoryName { get; set; }
        public string TypeName { get; set; }

        /// <summary>The selected element type Id in this row.</summary>
        public ElementId TypeId { get; set; }

        public List<ElementId> ElementIds { get; set; } = new List<ElementId>();


        /// <summary>
        /// Count is read from ElementIds on every access and raises no notification, so a view
        /// bound to it shows the list size as of its last read.
        /// </summary>
        public int Count => ElementIds.Count;


        public ObservableCollection<MappingOption> AvailableOptions
        {
            get => _availableOptions;
            set { _availableOptions = value; OnPropertyChanged(); }
        }

        MappingOption _selectedOption;
        public MappingOption SelectedOption
        {
            get => _selectedOption;
            set { _selectedOption = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        ObservableCollection<MappingOption> _availableOptions = new ObservableCollection<MappingOption>();
    }
}
