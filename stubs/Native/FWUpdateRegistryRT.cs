// Stand-in: the firmware update notifier's native registry component (FWUpdateRegistryRT: CRegistryRT, RegistryQuery, ToastHelper) over the phone-state file; its toasts go to PhoneStub.PhoneRecord.
using System;
using System.IO;
using PhoneStub;

namespace FWUpdateRegistryRT
{
    public sealed class CRegistryRT
    {
        /// <summary>Device facts: [Software\PhoneStub\CRegistryRT] "GetSimIdentifier0", "GetSimIdentifier1" (SIM slots 1 and 2).</summary>
        private const string Facts = @"Software\PhoneStub\CRegistryRT";

        /// <summary>The DWORD value; 0 where the phone state does not hold it.</summary>
        public int GetRegistryValue(string key, string name)
        {
            var value = PhoneState.Get(key, name);
            return value is int ? (int)value : 0;
        }

        public bool SetRegistryValue(string key, string name, int value)
        {
            return Write(key, name, value);
        }

        /// <summary>A missing value reads as an empty string, as a WinRT string does.</summary>
        public string GetRegistryString(string key, string name)
        {
            return PhoneState.Get(key, name) as string ?? string.Empty;
        }

        public bool SetRegistryString(string key, string name, string value)
        {
            return Write(key, name, value);
        }

        /// <summary>The identifier of the SIM in the slot (0 or 1); an empty string for an empty slot.</summary>
        public string GetSimIdentifier(int slot)
        {
            return PhoneState.GetString(Facts, "GetSimIdentifier" + slot) ?? string.Empty;
        }

        internal static bool Write(string key, string name, object value)
        {
            try
            {
                PhoneState.Set(key, name, value);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                return false;
            }
        }
    }

    public static class RegistryQuery
    {
        public static bool SetRegistryValue(string key, string name, int value)
        {
            return CRegistryRT.Write(key, name, value);
        }
    }

    public static class ToastHelper
    {
        /// <summary>Shows a toast as coming from the app with the given id; tapping it opens the URI.</summary>
        public static void InvokeToast(Guid appId, string uri, string title, string content)
        {
            PhoneRecord.Add("toast", title + " | " + content + " | " + uri + " | from app " + appId);
        }
    }
}
