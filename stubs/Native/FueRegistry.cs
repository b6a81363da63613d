// Stand-in: the first-use pages' native component (Nokia.FUE.WinPRTRegistry: CWinPRTRegistry, Multivariant,
// CFueEtwLogging) over the phone-state file. Its own values are under Software\OEM\Nokia\FUE; the SIM and
// the multivariant facts are device facts (stubs/README.md); its log goes to standard error.
using System;
using PhoneStub;

namespace Nokia.FUE.WinPRTRegistry
{
    public sealed class CWinPRTRegistry
    {
        internal const string Fue = @"Software\OEM\Nokia\FUE";
        internal const string Facts = @"Software\PhoneStub\CWinPRTRegistry";

        public enum NacQueryStatus { NacQueryNeedNAC = 1, NacQueryNotAllowed = 2, NacQueryHasBeenIssued = 3 }

        public enum InitiateGetBootTimeNviUpdateOccurred { NotNeeded = 0, Needed = 1 }

        public enum MultivariantFlag { Off = 0, On = 1 }

        /// <summary>A missing value reads as an empty string, as a WinRT string does.</summary>
        public string GetRegistryString(string key, string name)
        {
            return PhoneState.GetString(key, name) ?? string.Empty;
        }

        /// <summary>The DWORD value; 0 where the phone state does not hold it.</summary>
        public int GetRegistryValue(string key, string name)
        {
            return PhoneState.GetDword(key, name) ?? 0;
        }

        /// <summary>The NAC query state ("NacQueryStatus" of the FUE key); 0, none of the states, where absent.</summary>
        public int GetNacQueryStatus()
        {
            return GetRegistryValue(Fue, "NacQueryStatus");
        }

        /// <summary>Stores when the first use started, in milliseconds since 1970 UTC.</summary>
        public void StoreFueStart()
        {
            PhoneState.Set(Fue, "FueStart", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        }

        public void StoreUserConsent(bool consent, string timeStamp)
        {
            PhoneState.Set(Fue, "UserConsent", consent ? 1 : 0);
            PhoneState.Set(Fue, "UserConsentTimeStamp", timeStamp);
        }

        /// <summary>Device fact [Software\PhoneStub\CWinPRTRegistry] "GetMultivariantStatus" (1 on); absent: off.</summary>
        public int GetMultivariantStatus()
        {
            return GetRegistryValue(Facts, "GetMultivariantStatus");
        }

        /// <summary>A SIM is present where a SIM slot holds an identifier ([Software\PhoneStub\CRegistryRT]
        /// "GetSimIdentifier0" or "GetSimIdentifier1").</summary>
        public bool IsSimPresent()
        {
            return !string.IsNullOrEmpty(PhoneState.GetString(@"Software\PhoneStub\CRegistryRT", "GetSimIdentifier0"))
                || !string.IsNullOrEmpty(PhoneState.GetString(@"Software\PhoneStub\CRegistryRT", "GetSimIdentifier1"));
        }
    }

    public static class Multivariant
    {
        /// <summary>Device fact [Software\PhoneStub\Multivariant] "InitiateGetBootTimeNviUpdateState" (1 an NVI update
        /// needs a restart); absent: not needed.</summary>
        public static int InitiateGetBootTimeNviUpdateState()
        {
            return PhoneState.GetDword(@"Software\PhoneStub\Multivariant", "InitiateGetBootTimeNviUpdateState") ?? 0;
        }
    }

    public sealed class CFueEtwLogging
    {
        private static readonly CFueEtwLogging instance = new CFueEtwLogging();

        public static CFueEtwLogging Instance()
        {
            return instance;
        }

        public void FueInfo(string message)
        {
            Console.Error.WriteLine("FUE info: " + message);
        }
    }
}
