// Stand-in: the store's service updater (MarketplaceUpdate): installs the standby-screen service update the phone state says is ready, or fails as the phone state says.
using System;
using PhoneStub;

namespace MarketplaceUpdate
{
    public static class ServiceUpdater
    {
        private const string Facts = @"Software\PhoneStub\ServiceUpdater";

        /// <summary>
        /// With "UpdateFails"=dword:1 in the phone state the store's processing fails: it throws, nothing is
        /// installed. With "UpdateReady"=dword:1 the update is installed: the flag is cleared, a reboot becomes
        /// pending for the device toolkit, and the result is true. Otherwise no update: false.
        /// </summary>
        public static bool ProcessServiceUpdates()
        {
            if (PhoneState.GetDword(Facts, "UpdateFails") == 1) throw new InvalidOperationException("the store's service update failed");
            if (PhoneState.GetDword(Facts, "UpdateReady") != 1) return false;
            PhoneState.Delete(Facts, "UpdateReady");
            PhoneState.Set(Nokia.DeviceToolkit.WinPRT.DeviceToolkitClient.Facts, "RebootPending", 1);
            return true;
        }
    }
}
