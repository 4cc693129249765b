/*
 * Bindable wizard row that pairs an Outlook calendar folder with a checked flag; each setter
 * raises PropertyChanged only when the value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        public bool IsChecked {
            get => _isChecked;
            set {
                // Skipping equal values avoids sending redundant change notifications to bound
                // controls.
                if (_isChecked != value) {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        private OutlookCalendarFolder _outlookFolder;
        public OutlookCalendarFolder OutlookCalendarFolder {
            get => _outlookFolder;
            set {
                if (_outlookFolder != value) {
                    _outlookFolder = value;
                    OnPropertyChanged(nameof(OutlookCalendarFolder));
                }
            }
        }

        /// <summary>
        /// Starts with an empty handler, so raising the event works even when nothing has
        /// subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        protected void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
