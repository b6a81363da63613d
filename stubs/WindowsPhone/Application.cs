// Stand-in: the Silverlight application (current instance, resources with the phone theme's keys, root
// visual, loading a component's XAML, termination recorded in PhoneRecord) and the phone's package folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System.Windows
{
    public interface IApplicationService
    {
        void StartService(ApplicationServiceContext context);
        void StopService();
    }

    public class ApplicationServiceContext { }

    public class Application
    {
        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            ApplicationLifetimeObjects = new List<object>();
            PhoneStub.Theme.Fill(Resources);
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; }
        public UIElement RootVisual { get; set; }
        public List<object> ApplicationLifetimeObjects { get; private set; }

        /// <summary>Stand-in: set once the app has called Terminate().</summary>
        public bool IsTerminated { get; private set; }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            PhoneStub.Xaml.Load(component, resourceLocator);
        }

        public void Terminate()
        {
            PhoneStub.PhoneRecord.Add("terminate", "the app ended itself");
            IsTerminated = true;
        }

        /// <summary>Stand-in: the phone starts the app's lifetime services (e.g. PhoneApplicationService).</summary>
        public void StartServices()
        {
            foreach (var service in ApplicationLifetimeObjects)
                if (service is IApplicationService) ((IApplicationService)service).StartService(new ApplicationServiceContext());
        }
    }
}

namespace PhoneStub
{
    /// <summary>Where the running app's package is installed (its WMAppManifest.xml and content files).</summary>
    public static class Package
    {
        private static string folder;

        /// <summary>Set by the host or a test; else the folder of the current application's assembly.</summary>
        public static string Folder
        {
            get
            {
                if (folder != null) return folder;
                var app = System.Windows.Application.Current;
                var assembly = app != null && app.GetType() != typeof(System.Windows.Application) ? app.GetType().Assembly : null;
                return assembly != null ? Path.GetDirectoryName(assembly.Location) : AppContext.BaseDirectory;
            }
            set { folder = value; }
        }
    }
}
