// Stand-in: the WinRT launcher (Windows.System.Launcher): a launched URI goes to PhoneStub.PhoneRecord.
using System;
using System.Threading.Tasks;
using PhoneStub;

namespace Windows.System
{
    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            PhoneRecord.Add("launch", uri.ToString());
            return Task.FromResult(true);
        }
    }
}
