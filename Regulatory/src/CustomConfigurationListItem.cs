using System.ComponentModel;

namespace Regulatory
{
    /// <summary>
    /// View model for one settings row; every setter raises PropertyChanged, even when the new
    /// value equals the old one.
    /// </summary>
    public class CustomConfigurationListItem : INotifyPropertyChanged
    {
        #region Fields
        private string _configName = string.Empty;
        private string _configValue = string.Empty;
        private string _keyValue = string.Empty;
        private bool   _isOn = false;
        #endregion Fields

        #region Public properties

        /// <summary>
        /// Set of raw value's (may not be human friendly) for the Configuration details.
        /// </summary>
        public string ConfigName
        {
            get { return _configName; }

            set 
            {
                // A null assignment is ignored, so the property keeps its previous value and
                // raises no event; it starts as an empty string.
                if (value != null)
                {
                    _configName = value;
                    NotifyPropertyChanged("ConfigName");
                }
            }
        }

        /// <summary>
        /// Set of values for the Configuration details.
        /// </summary>
        public string ConfigValue
        {
            get { return _configValue; }

            set
            {
                if (value != null)
                {
                    _configValue = value;
                    NotifyPropertyChanged("ConfigValue");
                }
            }
        }

        /// <summary>
        /// Set of values for the Configuration details.
        /// </summary>
        public string KeyValue
        {
            get { return _keyValue; }

            set
            {
                if (value != null)
                {
                    _keyValue = value;
                    NotifyPropertyChanged("KeyValue");
                }
            }
        }

        /// <summary>
        /// Set of values for the Configuration details.
        /// </summary>
        public bool IsOn
        {
            get { return _isOn; }

            set
            {                
                // Not guarded like the string setters: every assignment notifies, which the TwoWay
                // binding in ConfigurationListBox relies on.
                _isOn = value;
                NotifyPropertyChanged("IsOn");
            }
        }
        #endregion Public properties

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Event is raised if any properties has been modified.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises a PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Name of property that is changed.</param>
        public void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null, so raising it unguarded would throw.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion INotifyPropertyChanged Members
    }
}
