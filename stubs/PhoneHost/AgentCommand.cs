// The host's "agent" command: runs the boot agents of an assembly at a launch, as the phone's boot-agent (OBA)
// framework does (through the agent's ObaFwk entry point where it has one), and prints what the phone recorded
// (toasts) and the phone-state values the run changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PhoneStub
{
    public static class AgentCommand
    {
        /// <summary>agent &lt;agent assembly or name&gt; boot|update|termination; the assembly's folder is the package.</summary>
        public static int Run(string[] args)
        {
            if (args.Length != 3 || !new[] { "boot", "update", "termination" }.Contains(args[2]))
            {
                Console.Error.WriteLine("usage: PhoneHost agent <agent assembly or name> boot|update|termination");
                return 2;
            }
            // An agent given by name is one the host carries (PhoneHost.csproj references it).
            var assembly = File.Exists(args[1]) ? Assembly.LoadFrom(Path.GetFullPath(args[1])) : Assembly.Load(args[1]);
            Package.Folder = Path.GetDirectoryName(assembly.Location);
            PhoneState.Start(assembly.GetName().Name);
            var before = Values();
            Console.WriteLine("> agent " + assembly.GetName().Name + " " + args[2]);
            if (BootAgents.Run(args[2], assembly.GetName().Name, true) == 0)
            {
                Console.Error.WriteLine("no boot agent in " + assembly.Location);
                return 1;
            }
            foreach (var line in PhoneRecord.Shown) Console.WriteLine("phone: " + line);
            string old;
            foreach (var value in Values())
                if (!before.TryGetValue(value.Key, out old) || old != value.Value) Console.WriteLine("registry: " + value.Key + "=" + value.Value);
            return 0;
        }

        /// <summary>Every value of the phone state: "[key] "name"" to its data.</summary>
        private static Dictionary<string, string> Values()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(PhoneState.FilePath)) return values;
            foreach (var line in File.ReadAllLines(PhoneState.FilePath).Select(l => l.Trim()).Where(l => l.StartsWith("[") && l.EndsWith("]")))
            {
                var key = line.Substring(1, line.Length - 2);
                if (key.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase)) key = key.Substring(19);
                foreach (var name in PhoneState.ValueNames(key))
                {
                    var data = PhoneState.Get(key, name);
                    values["[" + key + "] \"" + name + "\""] = data is string ? "\"" + data + "\"" : data is int ? "dword:" + data : PhoneState.GetString(key, name);
                }
            }
            return values;
        }
    }
}
