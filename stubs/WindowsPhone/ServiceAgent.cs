// Stand-in: the phone's boot agent (Microsoft.Phone.DeviceManufacturers.ServiceAgent) and the framework part that runs the boot agents of the app's package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PhoneStub;

namespace Microsoft.Phone.DeviceManufacturers
{
    public abstract class ServiceAgent
    {
        protected internal virtual void OnBoot()
        {
        }

        protected internal virtual void OnRestartAfterUpdate()
        {
        }

        protected internal virtual void OnRestartAfterUnexpectedTermination()
        {
        }

        /// <summary>Tells the framework the agent has finished: recorded.</summary>
        protected void NotifyComplete()
        {
            PhoneRecord.Add("boot agent", GetType().FullName + " complete");
        }

        /// <summary>
        /// Creates each boot agent of the app's package and calls its entry point. The package is the
        /// app's folder: the non-abstract ServiceAgent types of its assemblies, by file name.
        /// </summary>
        internal static void RunPackageAgents(string entry, Action<ServiceAgent> run)
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException || e is FileNotFoundException)
                {
                    continue;
                }
                if (assembly.GetReferencedAssemblies().All(r => r.Name != typeof(ServiceAgent).Assembly.GetName().Name)) continue;
                foreach (var type in assembly.GetTypes().Where(t => typeof(ServiceAgent).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    PhoneRecord.Add("boot agent", type.FullName + " " + entry);
                    run((ServiceAgent)Activator.CreateInstance(type));
                }
            }
        }
    }
}
