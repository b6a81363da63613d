// Stand-in: the phone's boot agent (Microsoft.Phone.DeviceManufacturers.ServiceAgent) and the boot-agent framework (PhoneStub.BootAgents) that finds and runs those of the app's package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Phone.DeviceManufacturers;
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
    }
}

namespace PhoneStub
{
    /// <summary>The boot-agent framework: runs the entry point of the boot agents of the app's package.</summary>
    public static class BootAgents
    {
        /// <summary>
        /// Creates each boot agent of the app's package, or those of the named assembly only, and calls its
        /// entry point for the launch: "boot", "update" or "termination". The OBA framework (obaFramework)
        /// calls the agent's ObaFwkOnBoot, ObaFwkOnRestartAfterUpdate or ObaFwkOnRestartAfterUnexpectedTermination
        /// where it has it; else, as a test launch does, the ServiceAgent entry point. Gives the number run.
        /// </summary>
        public static int Run(string launch, string assemblyName = null, bool obaFramework = false)
        {
            var entry = launch == "boot" ? "OnBoot" : launch == "update" ? "OnRestartAfterUpdate"
                : launch == "termination" ? "OnRestartAfterUnexpectedTermination" : null;
            if (entry == null) throw new ArgumentException("no such launch: " + launch);
            var run = 0;
            foreach (var type in Agents(assemblyName))
            {
                var method = (obaFramework ? type.GetMethod("ObaFwk" + entry, Type.EmptyTypes) : null)
                    ?? typeof(ServiceAgent).GetMethod(entry, BindingFlags.Instance | BindingFlags.NonPublic);
                PhoneRecord.Add("boot agent", type.FullName + " " + launch + " (" + method.Name + ")");
                method.Invoke(Activator.CreateInstance(type), BindingFlags.DoNotWrapExceptions, null, null, null);
                run++;
            }
            return run;
        }

        /// <summary>The boot agents of the app's package: the non-abstract ServiceAgent types of the assemblies
        /// of the package, by file name, or of the named assembly only.</summary>
        public static IEnumerable<Type> Agents(string assemblyName = null)
        {
            // The package's assemblies are beside the running app's, or in the package's folder where no app runs.
            var app = System.Windows.Application.Current;
            var folder = app != null && app.GetType() != typeof(System.Windows.Application) ? Path.GetDirectoryName(app.GetType().Assembly.Location) : Package.Folder;
            foreach (var file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                AssemblyName name;
                try
                {
                    name = AssemblyName.GetAssemblyName(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                if (assemblyName != null && !string.Equals(name.Name, assemblyName, StringComparison.OrdinalIgnoreCase)) continue;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.LoadFrom(file);
                if (assembly.GetReferencedAssemblies().All(r => r.Name != typeof(ServiceAgent).Assembly.GetName().Name)) continue;
                foreach (var type in assembly.GetTypes().Where(t => typeof(ServiceAgent).IsAssignableFrom(t) && !t.IsAbstract))
                    yield return type;
            }
        }
    }
}
