// Stand-in: the regulatory app's native runtime (NrsRuntime): registry reads, total memory and SIM from the phone state, file copy from the phone's file area into the app's isolated store, the special phone reset (recorded).
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using PhoneStub;

namespace NrsRuntime
{
    public class CNrsRuntime
    {
        /// <summary>Device facts: [Software\PhoneStub\CNrsRuntime] "GetTotalMemory" (KB), "ReadSIMInformation" (IMSI), "NCopyFile" (the phone's file area).</summary>
        private const string Facts = @"Software\PhoneStub\CNrsRuntime";

        public bool FindRegStringValue(string key, string name)
        {
            return PhoneState.Get(key, name) is string;
        }

        /// <summary>A missing value reads as an empty string, as a WinRT string does.</summary>
        public string GetRegStringValue(string key, string name)
        {
            return PhoneState.Get(key, name) as string ?? string.Empty;
        }

        public bool FindRegDwordValue(string key, string name)
        {
            return PhoneState.Get(key, name) is int;
        }

        public uint GetRegDwordValue(string key, string name)
        {
            var value = PhoneState.Get(key, name);
            return value is int ? unchecked((uint)(int)value) : 0;
        }

        /// <summary>The string values of a key: names and data in parallel; false where the key is absent.</summary>
        public bool GetRegStringValues(string key, out string[] names, out string[] values)
        {
            names = PhoneState.ValueNames(key).Where(n => PhoneState.Get(key, n) is string).ToArray();
            values = names.Select(n => (string)PhoneState.Get(key, n)).ToArray();
            return PhoneState.KeyExists(key);
        }

        public ulong GetTotalMemory()
        {
            var value = PhoneState.Get(Facts, "GetTotalMemory");
            return value is int || value is long ? (ulong)Convert.ToInt64(value) : 0;
        }

        public string ReadSIMInformation()
        {
            return PhoneState.GetString(Facts, "ReadSIMInformation") ?? string.Empty;
        }

        /// <summary>
        /// Copies the named file from the phone's file area (the folder the phone state names, relative to
        /// the phone-state file) into the app's isolated store; false where there is no such file.
        /// </summary>
        public bool NCopyFile(string name)
        {
            var area = PhoneState.GetString(Facts, "NCopyFile");
            if (string.IsNullOrEmpty(area)) return false;
            var source = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(PhoneState.FilePath)), area, name);
            if (!File.Exists(source)) return false;
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var target = store.CreateFile(name))
            using (var input = File.OpenRead(source))
                input.CopyTo(target);
            return true;
        }

        /// <summary>
        /// Records the reset with the content of the configuration file at the path. .NET names a file of
        /// the isolated store "[Unknown]": that is the store's newest file, the one the app just wrote.
        /// </summary>
        public void SpecialPhoneReset(string path)
        {
            string content;
            if (File.Exists(path)) content = File.ReadAllText(path);
            else
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    var newest = store.GetFileNames().OrderByDescending(f => store.GetLastWriteTime(f)).FirstOrDefault();
                    if (newest == null) throw new FileNotFoundException("no configuration file", path);
                    using (var reader = new StreamReader(store.OpenFile(newest, FileMode.Open, FileAccess.Read)))
                        content = reader.ReadToEnd();
                }
            }
            PhoneRecord.Add("reset", "special phone reset, configuration \"" + content + "\"");
        }
    }
}
