// Test helper: each test gets its own phone-state file (the phone started on it: the host's OS version, the
// tests' own isolated store beside it) and an empty record.
using System;
using System.IO;
using PhoneStub;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class PhoneTest : IDisposable
    {
        protected readonly string StateFile = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N") + ".reg");

        protected PhoneTest(string reg = "")
        {
            File.WriteAllText(StateFile, "Windows Registry Editor Version 5.00\r\n\r\n" + reg);
            Environment.SetEnvironmentVariable("PHONE_REGISTRY", StateFile);
            PhoneState.Start("Tests");
            PhoneRecord.Clear();
        }

        public void Dispose()
        {
            File.Delete(StateFile);
            if (Directory.Exists(StateFile + ".Tests")) Directory.Delete(StateFile + ".Tests", true);
        }
    }
}
