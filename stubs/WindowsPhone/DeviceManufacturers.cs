// Stand-in: the boot-agent manager of the phone (Microsoft.Phone.DeviceManufacturers): a test launch of the package's boot agents, recorded in PhoneStub.PhoneRecord, runs them (ServiceAgent.cs).
using PhoneStub;

namespace Microsoft.Phone.DeviceManufacturers
{
    public static class ServiceAgentManager
    {
        public static void LaunchOnBootForTest()
        {
            PhoneRecord.Add("boot agents", "launch on boot (test)");
            BootAgents.Run("boot");
        }

        public static void LaunchOnRestartAfterUpdateForTest()
        {
            PhoneRecord.Add("boot agents", "launch on restart after update (test)");
            BootAgents.Run("update");
        }

        public static void LaunchOnRestartAfterUnexpectedTerminationForTest()
        {
            PhoneRecord.Add("boot agents", "launch on restart after unexpected termination (test)");
            BootAgents.Run("termination");
        }
    }
}
