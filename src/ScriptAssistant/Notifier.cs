using System.ComponentModel;

namespace ScriptAssistant
{
    /// <summary>
    /// Implementation of INotifyPropertChanged to simplify models.
    /// </summary>
    public class Notifier : INotifyPropertyChanged
    {
        /// <summary>
        /// Event creator that allows implementers to set the property of the property that was
        /// changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called to create the event.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            // The null check covers the case with no subscribers, where invoking the event would
            // throw.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
