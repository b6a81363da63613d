/*
 * Reads and writes standby glance settings in the registry through the static RegistryUtils
 * helpers, and logs failures or empty results through CETWLogging. One key holds the chosen
 * internal provider id and the settings app GUID side by side. The other key has one subkey per
 * internal app, named by its numeric id, whose Name value labels it. The methods share only the
 * key constants, so they can be called in any order.
 */
using System;
using System.Collections.Generic;

using RegistryUtils;
using GlanceWinPRT;

namespace StandBySettingsRegistryWrapper
{
    public class SBSRegistryWrapper
    {
        private const string REGISTRY_KEY_GLANCE_APPS = @"Software\OEM\Nokia\GlanceApps\";
        private const string REGISTRY_KEY_INTERNAL_GLANCE_PROVIDER = @"Software\OEM\Nokia\GLANCEPROVIDER\";
        /// <summary>
        /// Value name for the selected app id: written by SaveCurrentInternalGlanceAppId and read
        /// back by GetCurrentInternalGlanceAppId.
        /// </summary>
        private const string REGISTRY_VALUE_CURRENT_INTERNAL_GLANCE_PROVIDER = "OBAProvider";
        private const string REGISTRY_VALUE_INTERNAL_GLANCE_PROVIDER_NAME = "Name";
        private const string REGISTRY_VALUE_APP_GUID = "AppGUID";

        #region Public APIs

        public static Boolean SaveCurrentInternalGlanceAppId(Int32 id)
        {
            var success = RegistryUtils.RegistryUtils.SetRegistryValue(REGISTRY_KEY_INTERNAL_GLANCE_PROVIDER, REGISTRY_VALUE_CURRENT_INTERNAL_GLANCE_PROVIDER, id);

            // A failed write is only logged; the caller still learns of it through the false
            // return.
            if (!success)
                CETWLogging.Instance().LogError("StandBySettingsRegistryWrapper.WriteProviderKey() : failed to save current internal Glance app id");

            return success;
        }

        public static Int32 GetCurrentInternalGlanceAppId()
        {
            // The registry result is passed through unchecked.
            return RegistryUtils.RegistryUtils.GetRegistryValue(REGISTRY_KEY_INTERNAL_GLANCE_PROVIDER, REGISTRY_VALUE_CURRENT_INTERNAL_GLANCE_PROVIDER);
        }

        public static List<KeyValuePair<Int32, String>> GetInternalGlanceApps()
        {
            var subkeys = RegistryUtils.RegistryUtils.GetRegistrySubKeys(REGISTRY_KEY_GLANCE_APPS);
            var resultList = new List<KeyValuePair<Int32, String>>();

            // A null subkey list and an empty one are treated alike: the method returns an empty
            // list.
            if (subkeys != null && subkeys.Count != 0)
            {
                foreach (var uidString in subkeys)
                {
                    // For example, subkey "3" gives the path GlanceApps\3.
                    var path = REGISTRY_KEY_GLANCE_APPS + uidString;
                    var appName = RegistryUtils.RegistryUtils.GetRegistryString(path, REGISTRY_VALUE_INTERNAL_GLANCE_PROVIDER_NAME);

                    // Apps with no Name value are left out of the result.
                    if (!String.IsNullOrEmpty(appName))
                    {
                        // A subkey "3" named "Clock" becomes (3, "Clock"); a non-numeric subkey
                        // name makes int.Parse throw and ends the whole call.
                        resultList.Add(new KeyValuePair<int, string>(int.Parse(uidString), appName));
                    }
                    else
                        CETWLogging.Instance().LogWarning("StandBySettingsRegistryWrapper.GetInternalGlanceApps(): application name not set");
                }
            }
            else
                CETWLogging.Instance().LogInfo("StandBySettingsRegistryWrapper.GetInternalGlanceApps(): no internal Glance apps found");

            return resultList;
        }

        public static Boolean SaveGlanceSettingsAppGUID(String appGUID)
        {
            // The GUID is stored under the same provider key as the current app id.
            var success = RegistryUtils.RegistryUtils.SetRegistryString(REGISTRY_KEY_INTERNAL_GLANCE_PROVIDER, REGISTRY_VALUE_APP_GUID, appGUID);

            if (!success)
                CETWLogging.Instance().LogWarning("StandBySettingsRegistryWrapper.WriteAppGUID(): fail to set the registry OBA provider key and value.");

            return success;
        }

        #endregion
    }
}
