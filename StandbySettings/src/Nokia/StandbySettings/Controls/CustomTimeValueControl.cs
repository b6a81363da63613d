using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace Nokia.StandbySettings.Controls
{
    /// <summary>
    /// A time picker with a header. Initialize() shows InitHour:InitMinute; a later pick raises
    /// ValueChanged with the hour and minute. Focusing the picker raises GotFocus.
    /// </summary>
    public class CustomTimeValueControl : UserControl
    {
        public delegate void TimeValueChangedDelegate(object sender, TimeValueEventArgs e);

        public event TimeValueChangedDelegate ValueChanged;

        private DateTime? _initialValue;

        public CustomTimeValueControl()
        {
            TimeValue = new TimePicker();
            TimeValue.GotFocus += (o, e) => Focus();
            Content = TimeValue;
        }

        public TimePicker TimeValue { get; private set; }

        public int InitHour { get; set; }

        public int InitMinute { get; set; }

        public string HeaderText
        {
            get { return TimeValue.Header as string; }
            set { TimeValue.Header = value; }
        }

        public void Initialize()
        {
            TimeValue.ValueChanged -= TimeValue_ValueChanged;
            _initialValue = DateTime.Today.AddHours(InitHour).AddMinutes(InitMinute);
            TimeValue.Value = _initialValue;
            TimeValue.ValueChanged += TimeValue_ValueChanged;
        }

        /// <summary>
        /// Adds an event of the picked time when it differs from the initial one: format {0} is
        /// the control's name, {1} the time as HH:mm.
        /// </summary>
        public void GetChanges(string format, List<string> changes)
        {
            var value = TimeValue.Value;
            if (value.HasValue && value != _initialValue)
            {
                changes.Add(String.Format(format, Name, value.Value.ToString("HH:mm")));
            }
        }

        private void TimeValue_ValueChanged(object sender, DateTimeValueChangedEventArgs e)
        {
            if (e.NewDateTime.HasValue && ValueChanged != null)
            {
                ValueChanged(this, new TimeValueEventArgs(e.NewDateTime.Value.Hour, e.NewDateTime.Value.Minute));
            }
        }
    }

    public class TimeValueEventArgs : EventArgs
    {
        public TimeValueEventArgs(int hour, int minute)
        {
            Hour = hour;
            Minute = minute;
        }

        public int Hour { get; private set; }
        public int Minute { get; private set; }
    }

    /// <summary>
    /// The texts of the time picker's full-screen page: its title and its app bar buttons.
    /// </summary>
    public class TimePickerPage
    {
        public static string PageTitle { get; set; }
        public static string DoneButtonText { get; set; }
        public static string CancelButtonText { get; set; }
    }
}
