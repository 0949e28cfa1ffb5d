/*
 * Holds one die's grid position, fill brush, test result text and pass flag. Every setter raises
 * PropertyChanged with the property's name, even when the value is unchanged, so bindings and
 * WaferControl can redraw.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace WaferUltraFinal
{
    public class Die : INotifyPropertyChanged
    {
        private int _x, _y;
        private Brush _brush;
        private string _testResult;
        private bool _isGood=true;
        public int X { get => _x; set { _x = value; OnChanged("X"); } }
        public int Y { get => _y; set { _y = value; OnChanged("Y"); } }
        public Brush Brush { get => _brush; set { _brush = value; OnChanged("Brush"); } }
        public string TestResult { get => _testResult; set { _testResult = value; OnChanged("TestResult"); } }
        /// <summary>
        /// Setting IsGood also replaces Brush with green or red, so listeners get a Brush
        /// notification before the IsGood one.
        /// </summary>
        public bool IsGood { get => _isGood; 
                            set {
                                    _isGood = value; 
                                    Brush = _isGood?Brushes.Green:Brushes.Red;
                                    OnChanged("IsGood"); 
                                    } }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
