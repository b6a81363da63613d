// Stand-in: the app's settings (System.IO.IsolatedStorage.IsolatedStorageSettings), kept in the file __ApplicationSettings of .NET's own isolated store (the app's, PhoneStub.PhoneState.Start).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        internal static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>The app's settings as last saved, read from the store on first use.</summary>
        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings ?? (applicationSettings = Load()); }
        }

        private static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName)) return settings;
                using (var reader = new StreamReader(store.OpenFile(FileName, FileMode.Open)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // key <tab> type <tab> value, the value with its line breaks escaped
                        var parts = line.Split('\t');
                        var type = Type.GetType(parts[1], true);
                        var text = Uri.UnescapeDataString(parts[2]);
                        settings.values[Uri.UnescapeDataString(parts[0])] = type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                    }
                }
            }
            return settings;
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public bool Remove(string key)
        {
            return values.Remove(key);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            object stored;
            if (values.TryGetValue(key, out stored) && stored is T)
            {
                value = (T)stored;
                return true;
            }
            value = default(T);
            return false;
        }

        public void Save()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create)))
            {
                foreach (var pair in values)
                {
                    var type = pair.Value.GetType();
                    // Each value is written as its invariant text, and Load reads it back with
                    // Convert.ChangeType or Enum.Parse, so only types that parse from that text
                    // survive a save; the phone's settings also keep other serializable objects.
                    writer.WriteLine(Uri.EscapeDataString(pair.Key) + "\t" + type.FullName + ", " + type.Assembly.GetName().Name + "\t"
                        + Uri.EscapeDataString(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
                }
            }
        }
    }
}
