// Stand-in: Microsoft.Phone.Info.DeviceExtendedProperties, read from the phone state
// (Software\PhoneStub\DeviceExtendedProperties, one value per property; PhysicalScreenResolution "W,H" is a Size).
using System;
using System.Windows;
using PhoneStub;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        private const string Key = @"Software\PhoneStub\DeviceExtendedProperties";

        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            propertyValue = PhoneState.Get(Key, propertyName);
            if (propertyValue != null && propertyName == "PhysicalScreenResolution") propertyValue = Size.Parse((string)propertyValue);
            return propertyValue != null;
        }

        public static object GetValue(string propertyName)
        {
            object value;
            if (!TryGetValue(propertyName, out value)) throw new ArgumentOutOfRangeException("propertyName", propertyName + " is not a device property of this phone");
            return value;
        }
    }
}
