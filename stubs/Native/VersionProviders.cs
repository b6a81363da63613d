// Stand-in: the version providers of other packages on the phone (net promoter survey, SIM unlock): installed when the phone state names them.
using PhoneStub;

namespace Nokia.NPS
{
    /// <summary>[Software\PhoneStub\MPG] "Name", "Version": the survey package, shown when both are there.</summary>
    public static class MPG
    {
        private const string Key = @"Software\PhoneStub\MPG";

        public static bool Shown() { return Name() != null && Version() != null; }

        public static string Name() { return PhoneState.GetString(Key, "Name"); }

        public static string Version() { return PhoneState.GetString(Key, "Version"); }
    }
}

namespace Nokia.SimUnlock
{
    /// <summary>[Software\PhoneStub\SimUnlockVersionProvider] "Name", "Version": the SIM unlock package, shown when both are there.</summary>
    public static class SimUnlockVersionProvider
    {
        private const string Key = @"Software\PhoneStub\SimUnlockVersionProvider";

        public static bool Shown() { return Name() != null && Version() != null; }

        public static string Name() { return PhoneState.GetString(Key, "Name"); }

        public static string Version() { return PhoneState.GetString(Key, "Version"); }
    }
}
