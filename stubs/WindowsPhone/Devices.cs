// Stand-in: device facts from the phone state: Microsoft.Devices.Environment, Microsoft.Phone.Info.DeviceStatus.
using System;
using PhoneStub;

namespace Microsoft.Devices
{
    public enum DeviceType
    {
        Device,
        Emulator
    }

    public static class Environment
    {
        /// <summary>"Device" or "Emulator" from the phone state; a phone state without it is a device.</summary>
        public static DeviceType DeviceType
        {
            get
            {
                string value = PhoneState.GetString(@"Software\PhoneStub\Environment", "DeviceType");
                return value == null ? DeviceType.Device : (DeviceType)Enum.Parse(typeof(DeviceType), value, true);
            }
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        public static string DeviceName
        {
            get { return PhoneState.GetString(@"Software\PhoneStub\DeviceStatus", "DeviceName"); }
        }
    }
}
