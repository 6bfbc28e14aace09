/*
 * Holds a label and a display text for one measured field, each starting as "--", and tells any
 * bound listeners through PropertyChanged whenever either one is assigned.
 */
using System.ComponentModel;

namespace ECUFlasher
{
    public class MeasuringFieldDisplay : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private string _label = "--";

        public string Label
        {
            get { return _label; }
            set
            {
                // Raises the change event on every assignment, even when the new text equals the
                // old one.
                _label = value;
                Raise("Label");
            }
        }

        private string _displayValue = "--";

        public string DisplayValue
        {
            get { return _displayValue; }
            set
            {
                _displayValue = value;
                Raise("DisplayValue");
            }
        }
    }
}
