// Stand-in: the device toolkit (Nokia.DeviceToolkit.WinPRT): a pending reboot read from the phone state, a reboot recorded in PhoneStub.PhoneRecord.
using System;
using PhoneStub;

namespace Nokia.DeviceToolkit.WinPRT
{
    public static class Win32Provider
    {
        public const uint ERROR_SUCCESS = 0;
    }

    public sealed class DeviceToolkitClient : IDisposable
    {
        internal const string Facts = @"Software\PhoneStub\DeviceToolkitClient";

        /// <summary>pending is 1 where the phone state holds "RebootPending"=dword:1, else 0.</summary>
        public uint RebootPending(out uint pending)
        {
            pending = PhoneState.GetDword(Facts, "RebootPending") == 1 ? 1u : 0u;
            return Win32Provider.ERROR_SUCCESS;
        }

        public uint SystemReboot()
        {
            PhoneRecord.Add("reboot", "system reboot");
            return Win32Provider.ERROR_SUCCESS;
        }

        public void Dispose()
        {
        }
    }
}
