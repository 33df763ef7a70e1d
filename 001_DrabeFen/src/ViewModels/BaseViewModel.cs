/*
 * Base for view models that raises PropertyChanged for a title and a busy flag, and skips the
 * notification when a setter receives the value it already holds.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DrabeFen.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private string title;
        public string Title {
            get {
                return title;
            } set {
                if (title == value) {
                    return;
                }
                title = value;
                OnPropertyChanged("Title");
            }
        }

        private bool isBusy;
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                // IsNotBusy has no setter of its own, so both names are raised here to keep
                // bindings to either property in step.
                if (isBusy == value)
                {
                    return;
                }
                isBusy = value;
                OnPropertyChanged("IsBusy");
                OnPropertyChanged("IsNotBusy");
            }
        }

        public bool IsNotBusy
        {
            get { return !IsBusy; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when no name is passed, and the
        /// event is raised only if there is a subscriber.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
