// Stand-in: the native registry component RegistryUtils, over the phone-state file (PhoneStub.PhoneState).
using System;
using System.Collections.Generic;
using PhoneStub;

namespace RegistryUtils
{
    public static class RegistryUtils
    {
        public static bool SetRegistryValue(string key, string name, int value)
        {
            try
            {
                PhoneState.Set(key, name, value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The DWORD value; -1 where the phone state does not hold it.</summary>
        public static int GetRegistryValue(string key, string name)
        {
            return PhoneState.GetDword(key, name) ?? -1;
        }

        /// <summary>Names of the key's subkeys; null where the key is absent.</summary>
        public static IList<string> GetRegistrySubKeys(string key)
        {
            var subKeys = PhoneState.SubKeys(key);
            return subKeys.Count > 0 || PhoneState.KeyExists(key) ? subKeys : null;
        }

        public static string GetRegistryString(string key, string name)
        {
            return PhoneState.GetString(key, name);
        }

        public static bool SetRegistryString(string key, string name, string value)
        {
            try
            {
                PhoneState.Set(key, name, value);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
