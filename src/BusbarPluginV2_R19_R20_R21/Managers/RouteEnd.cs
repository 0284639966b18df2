/*
 * One end of a route offered for choice, holding the element, port, display labels and point, plus
 * the end-module options for that end. Options and Selected raise PropertyChanged when they are
 * replaced; the other properties do not.
 */
using Autodesk.Revit.DB;
using BusbarPluginV2_R19_R20_R21.Core;
using BusbarPluginV2_R19_R20_R21.Managers;
using BusbarPluginV2_R19_R20_R21.UI;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace BusbarPluginV2_R19_R20_R21.Managers
{
    /// <summary>
    /// One choice of end module. ProductId is nullable, so an option can carry a kind and a display
    /// name without a product id.
    /// </summary>
    public class EndModuleOption
    {
        public int? ProductId { get; set; }
        public string DisplayName { get; set; }
        public EndModuleKind Kind { get; set; }
    }

    public class RouteEnd : INotifyPropertyChanged
    {
        private EndModuleOption _selected;      // back-field


        public ElementId ElementId { get; set; }
        public int PortId { get; set; }
        public string Label { get; set; }
        public string ElementLabel { get; set; }
        public string Location { get; set; }
        public XYZ Point { get; set; }

        public ObservableCollection<EndModuleOption> Options
        {
            get => _options;
            set { _options = value; OnPropertyChanged(); }
        }

        public EndModuleOption Selected
        {
            get => _selected;
            set { _selected = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Starts as an empty collection, so Options is not null unless a caller assigns null.
        /// </summary>
        private ObservableCollection<EndModuleOption> _options = new ObservableCollection<EndModuleOption>();
    }
}
