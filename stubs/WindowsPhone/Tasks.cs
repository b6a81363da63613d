// Stand-in: the phone's launcher tasks (Microsoft.Phone.Tasks): what they open goes to PhoneStub.PhoneRecord; the app is left until Back.
using System;
using PhoneStub;

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            PhoneRecord.Add("browser", Convert.ToString(Uri));
            if (Microsoft.Phone.Controls.PhoneApplicationFrame.Root != null) Microsoft.Phone.Controls.PhoneApplicationFrame.Root.Leave();
        }
    }
}
