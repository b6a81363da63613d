// Example of StandBySettingsRegistryWrapper: lists the phone's internal glance apps, saves one as
// the current internal glance app (the id given as argument, else the last listed) and reads it back.
using System;
using System.Collections.Generic;
using StandBySettingsRegistryWrapper;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("current internal glance app id: " + SBSRegistryWrapper.GetCurrentInternalGlanceAppId());
        List<KeyValuePair<int, string>> apps = SBSRegistryWrapper.GetInternalGlanceApps();
        foreach (KeyValuePair<int, string> app in apps)
            Console.WriteLine("internal glance app " + app.Key + ": " + app.Value);
        int id = args.Length > 0 ? int.Parse(args[0]) : apps.Count > 0 ? apps[apps.Count - 1].Key : -1;
        Console.WriteLine("SaveCurrentInternalGlanceAppId(" + id + "): " + SBSRegistryWrapper.SaveCurrentInternalGlanceAppId(id));
        Console.WriteLine("current internal glance app id: " + SBSRegistryWrapper.GetCurrentInternalGlanceAppId());
    }
}
