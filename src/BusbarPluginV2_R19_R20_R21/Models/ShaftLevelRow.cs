/*
 * Holds one bindable level row for a shaft view. It carries a name, an elevation and a thickness
 * in millimetres, plus BottomMm, UpMm and FloorHeightMm, which only code in the same assembly can
 * set. IsReal and SourceLevel are fixed at construction. Every setter raises PropertyChanged only
 * when the value actually changes.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace BusbarPluginV2_R19_R20_R21.Models
{
    public class ShaftLevelRow : INotifyPropertyChanged
    {
        private string _name;
        private double _elevationMm;
        private double _thicknessMm;
        private double _bottomMm;
        private double _upMm;
        private double _floorHeightMm;

        /// <summary>
        /// Get-only and set once in the constructor. The constructor does not check SourceLevel, so
        /// it holds whatever the caller passed, including null.
        /// </summary>
        public bool IsReal { get; }
        public Level SourceLevel { get; }

        public string Name
        {
            get => _name;
            // The setters compare with == and return early, so assigning the same value raises
            // nothing. Doubles are compared exactly, and because NaN never equals itself,
            // assigning NaN always notifies.
            set { if (_name == value) return; _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public double ElevationMm
        {
            get => _elevationMm;
            set { if (_elevationMm == value) return; _elevationMm = value; OnPropertyChanged(nameof(ElevationMm)); }
        }

        public double ThicknessMm
        {
            get => _thicknessMm;
            set { if (_thicknessMm == value) return; _thicknessMm = value; OnPropertyChanged(nameof(ThicknessMm)); }
        }

        public double BottomMm
        {
            get => _bottomMm;
            // The internal setters make BottomMm, UpMm and FloorHeightMm read-only outside the
            // assembly. This class never computes them, so they stay 0 until assigned.
            internal set { if (_bottomMm == value) return; _bottomMm = value; OnPropertyChanged(nameof(BottomMm)); }
        }

        public double UpMm
        {
            get => _upMm;
            internal set { if (_upMm == value) return; _upMm = value; OnPropertyChanged(nameof(UpMm)); }
        }

        public double FloorHeightMm
        {
            get => _floorHeightMm;
            internal set { if (_floorHeightMm == value) return; _floorHeightMm = value; OnPropertyChanged(nameof(FloorHeightMm)); }
        }

        /// <summary>
        /// The constructor writes the backing fields directly, so no PropertyChanged fires during
        /// construction.
        /// </summary>
        public ShaftLevelRow(bool isReal, Level sourceLevel, string name, double elevationMm, double thicknessMm)
        {
            IsReal = isReal;
            SourceLevel = sourceLevel;
            _name = name;
            _elevationMm = elevationMm;
            _thicknessMm = thicknessMm;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
