// The phone's part: loads an app assembly, creates its App (or a default Application for a library of
// pages), navigates the root frame to the start page of the WMAppManifest.xml beside it or to the URI
// given, and prints what the page shows and what the phone recorded. Further arguments act like the user:
// tap:<Name> (or tap:<Type>#<n>, the n-th of that type in tree order; refused where it can't be seen), back,
// tick (one interval of the app's timers passes), answer:<button index> (queued before the start page opens,
// for the message boxes in the order they show).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

namespace PhoneStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PhoneHost <app assembly or name> [<uri>] [tap:<Name>|tap:<Type>#<n>|back|tick|answer:<n>]...");
                return 2;
            }
            if (args[0] == "agent") return AgentCommand.Run(args);
            // An app given by name is one the host carries (PhoneHost.csproj references it).
            var assembly = File.Exists(args[0]) ? Assembly.LoadFrom(Path.GetFullPath(args[0])) : Assembly.Load(args[0]);
            // Its package is the folder of its name beside it where it has one, else its own folder; the phone
            // starts the app in its package folder.
            var folder = Path.GetDirectoryName(assembly.Location);
            Package.Folder = Directory.Exists(Path.Combine(folder, assembly.GetName().Name)) ? Path.Combine(folder, assembly.GetName().Name) : folder;
            if (PhoneState.FilePath != null) Environment.SetEnvironmentVariable("PHONE_REGISTRY", Path.GetFullPath(PhoneState.FilePath));
            Directory.SetCurrentDirectory(Package.Folder);
            PhoneState.Start(assembly.GetName().Name);
            var appType = assembly.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract);
            var app = appType != null ? (Application)Activator.CreateInstance(appType) : new Application();
            app.StartServices();
            var frame = PhoneApplicationFrame.Root ?? new PhoneApplicationFrame();
            var rest = args.Skip(1).ToList();
            var uri = rest.Count > 0 && rest[0].StartsWith("/") ? rest[0] : StartPage();
            if (rest.Count > 0 && rest[0] == uri) rest.RemoveAt(0);
            foreach (var answer in rest.Where(a => a.StartsWith("answer:")))
            {
                Console.WriteLine("> " + answer);
                PhoneRecord.Answers.Enqueue(int.Parse(answer.Substring(7)));
            }
            rest.RemoveAll(a => a.StartsWith("answer:"));
            Console.WriteLine("> open " + uri);
            frame.Navigate(new Uri(uri, UriKind.Relative));
            Print(frame);
            foreach (var action in rest)
            {
                Console.WriteLine("> " + action);
                if (action == "back") frame.PressBack();
                else if (action == "tick") System.Windows.Threading.DispatcherTimer.TickStarted();
                else if (action.StartsWith("tap:")) Tap(frame, action.Substring(4));
                else throw new ArgumentException("unknown action " + action);
                Print(frame);
            }
            return 0;
        }

        private static string StartPage()
        {
            var manifest = Path.Combine(Package.Folder, "WMAppManifest.xml");
            if (!File.Exists(manifest)) throw new FileNotFoundException("no URI given and no WMAppManifest.xml beside the app", manifest);
            var task = XDocument.Load(manifest).Descendants().First(e => e.Name.LocalName == "DefaultTask");
            return "/" + (string)task.Attribute("NavigationPage");
        }

        private static void Tap(PhoneApplicationFrame frame, string spec)
        {
            var page = (DependencyObject)frame.Content;
            var hash = spec.IndexOf('#');
            var target = hash < 0 ? ((FrameworkElement)page).FindName(spec)
                : Xaml.Elements(page).Where(e => e.GetType().Name == spec.Substring(0, hash)).ElementAt(int.Parse(spec.Substring(hash + 1)));
            for (var e = target as DependencyObject; e != null; e = VisualTreeHelper.GetParent(e))
                if (e is UIElement && ((UIElement)e).Visibility == Visibility.Collapsed)
                {
                    Console.WriteLine("refused: " + spec + " is collapsed or inside a collapsed parent: no user can tap it");
                    return;
                }
            if (target is ButtonBase) ((ButtonBase)target).PerformClick();
            else if (target is Hyperlink) ((Hyperlink)target).PerformClick();
            else if (target is UIElement) ((UIElement)target).PerformTap();
            else throw new ArgumentException("nothing to tap at " + spec);
        }

        private static void Print(PhoneApplicationFrame frame)
        {
            var page = frame.Content as DependencyObject;
            Console.WriteLine("page: " + frame.Source + (page == null ? " (no page in this source)" : " (" + page.GetType().FullName + ")"));
            if (page != null) foreach (var line in Xaml.Describe(page)) Console.WriteLine("  " + line);
            Console.WriteLine("back stack: " + string.Join(" ", frame.BackStack.Select(e => e.Source)));
            foreach (var line in PhoneRecord.Shown) Console.WriteLine("phone: " + line);
            PhoneRecord.Shown.Clear();
        }
    }
}
