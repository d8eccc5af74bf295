/*
 * Pairs one Outlook calendar folder with a checked flag for the wizard's selection list. Changes
 * to either property raise PropertyChanged so bound UI stays in sync.
 */
namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool isChecked;
        private OutlookCalendarFolder outlookCalendarFolder;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Returning early on an equal value means that assigning true twice raises only
                // one notification, which prevents redundant UI refreshes.
                if (isChecked == value)
                    return;

                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return outlookCalendarFolder; }
            set
            {
                if (outlookCalendarFolder == value)
                    return;

                outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
