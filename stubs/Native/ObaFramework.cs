// Stand-in: the phone's boot-agent (OBA) framework: the OBA agents of the app's package, listed by their own Shown, Name and Version.
using System;
using System.Collections.Generic;
using System.Reflection;
using PhoneStub;

namespace obaframework
{
    public class ObaFrameworkAgent
    {
        /// <summary>Name = version of each boot agent of the package (PhoneStub.BootAgents) whose static Shown()
        /// is true; an agent without Shown, Name and Version is no OBA agent and is not listed.</summary>
        public IDictionary<string, string> ObaVersions()
        {
            var versions = new Dictionary<string, string>();
            var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod;
            foreach (var type in BootAgents.Agents())
            {
                try
                {
                    if ((bool)type.InvokeMember("Shown", flags, null, null, null))
                        versions[(string)type.InvokeMember("Name", flags, null, null, null)] = (string)type.InvokeMember("Version", flags, null, null, null);
                }
                catch (MissingMethodException) { }
            }
            return versions;
        }
    }
}
