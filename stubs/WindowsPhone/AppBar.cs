// Stand-in: the page's application bar (Microsoft.Phone.Shell.ApplicationBar), plain: its buttons are kept; PerformClick acts as the user.
using System;
using System.Collections;

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        IList Buttons { get; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public ApplicationBar() { Buttons = new ArrayList(); }
        public IList Buttons { get; private set; }
    }

    public class ApplicationBarIconButton
    {
        public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; IsEnabled = true; }
        public Uri IconUri { get; set; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; }
        public event EventHandler Click;

        /// <summary>Stand-in: the user presses the (enabled) button.</summary>
        public void PerformClick()
        {
            if (IsEnabled && Click != null) Click(this, EventArgs.Empty);
        }
    }
}

// Named only in a using of StandbySettings: the namespace needs a type to exist for other assemblies.
namespace Microsoft.Phone.BackgroundTransfer
{
    internal static class NamespaceMarker { }
}
