// Stand-in: the phone's boot-agent (OBA) framework: the boot agents the phone state lists, with their versions.
using System.Collections.Generic;
using PhoneStub;

namespace obaframework
{
    public class ObaFrameworkAgent
    {
        /// <summary>Each value of [Software\PhoneStub\ObaFrameworkAgent\ObaVersions]: agent name = version.</summary>
        private const string Key = @"Software\PhoneStub\ObaFrameworkAgent\ObaVersions";

        public IDictionary<string, string> ObaVersions()
        {
            var versions = new Dictionary<string, string>();
            foreach (var name in PhoneState.ValueNames(Key))
                versions[name] = PhoneState.GetString(Key, name);
            return versions;
        }
    }
}
