// Stand-in: the phone's app lifecycle service (Microsoft.Phone.Shell.PhoneApplicationService): Launching when the
// app starts; Deactivated, Activated and Closing when the host or a test sends the app away, back or closes it.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Microsoft.Phone.Shell
{
    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { public bool IsApplicationInstancePreserved { get; internal set; } }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService : IApplicationService
    {
        public PhoneApplicationService() { Current = this; State = new Dictionary<string, object>(); }

        public static PhoneApplicationService Current { get; private set; }
        public IDictionary<string, object> State { get; private set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        public void StartService(ApplicationServiceContext context)
        {
            if (Launching != null) Launching(this, new LaunchingEventArgs());
        }

        public void StopService() { }

        /// <summary>Stand-in: the user leaves the app (Start key, a launched task).</summary>
        public void RaiseDeactivated()
        {
            if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs());
        }

        /// <summary>Stand-in: the user comes back to the app, its instance kept.</summary>
        public void RaiseActivated()
        {
            if (Activated != null) Activated(this, new ActivatedEventArgs { IsApplicationInstancePreserved = true });
        }

        /// <summary>Stand-in: the app is closed (Back from its first page).</summary>
        public void RaiseClosing()
        {
            if (Closing != null) Closing(this, new ClosingEventArgs());
        }
    }
}
