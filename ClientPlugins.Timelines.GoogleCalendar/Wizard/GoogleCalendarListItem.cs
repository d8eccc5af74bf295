/*
 * A checkable list row for one calendar. Summary, Id, Description and the BackgroundColor brush
 * are plain properties with no change events. Only IsChecked notifies, and only when the new value
 * differs, so bindings see just real toggles.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public string Summary { get; set; }

        public string Id { get; set; }

        public string Description { get; set; }

        public SolidColorBrush BackgroundColor { get; set; }
    }
}
