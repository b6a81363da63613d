// Stand-in: the phone's state, one Windows .reg file named by the environment variable PHONE_REGISTRY.
// Keys are relative to HKLM ("[HKEY_LOCAL_MACHINE\..." or a bare path in the file), case-insensitive.
// Every registry stand-in and every device fact read from the platform goes through here; Start applies the
// phone's facts that the platform keeps outside the registry (the OS build, the app's isolated store).
// Values: "string", dword:XXXXXXXX (int), hex(b):.. (long), hex:.. (byte[]), hex(7):.. (string[]).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PhoneStub
{
    public static class PhoneState
    {
        private const string Hive = @"HKEY_LOCAL_MACHINE\";
        private static readonly object Gate = new object();
        private static OperatingSystem machineOs;

        public static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("PHONE_REGISTRY"); }
        }

        private static string Norm(string key)
        {
            key = (key ?? "").Trim().Trim('\\');
            if (key.StartsWith(Hive, StringComparison.OrdinalIgnoreCase)) key = key.Substring(Hive.Length);
            if (key.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase)) key = key.Substring(5);
            return key;
        }

        private static SortedDictionary<string, Dictionary<string, object>> Load()
        {
            var keys = new SortedDictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            var path = FilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return keys;
            Dictionary<string, object> current = null;
            string pending = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.TrimEnd();
                if (pending != null) { line = pending + line.TrimStart(); pending = null; }
                if (line.EndsWith("\\") && !line.StartsWith("[")) { pending = line.Substring(0, line.Length - 1); continue; }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = Norm(line.Substring(1, line.Length - 2));
                    if (!keys.TryGetValue(name, out current)) keys[name] = current = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                if (current == null || line.Length == 0 || line.StartsWith(";")) continue;
                int eq;
                string valueName;
                if (line.StartsWith("@=")) { valueName = ""; eq = 1; }
                else
                {
                    eq = ClosingQuote(line, 1) + 1;
                    valueName = Unescape(line.Substring(1, eq - 2));
                }
                current[valueName] = Parse(line.Substring(eq + 1).Trim());
            }
            return keys;
        }

        private static int ClosingQuote(string s, int from)
        {
            for (int i = from; i < s.Length; i++)
            {
                if (s[i] == '\\') i++;
                else if (s[i] == '"') return i;
            }
            return s.Length - 1;
        }

        private static string Unescape(string s)
        {
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static object Parse(string data)
        {
            if (data.StartsWith("\"")) return Unescape(data.Substring(1, data.Length - 2));
            if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                return unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber));
            var colon = data.IndexOf(':');
            var kind = data.Substring(0, colon).ToLowerInvariant();
            var bytes = data.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => byte.Parse(b.Trim(), NumberStyles.HexNumber)).ToArray();
            if (kind == "hex(b)") return BitConverter.ToInt64(bytes.Concat(new byte[8]).Take(8).ToArray(), 0);
            if (kind == "hex(7)")
                return Encoding.Unicode.GetString(bytes).Split('\0').TakeWhile(x => x.Length > 0).ToArray();
            // Any other type, such as hex(2) or hex(0), stays raw bytes here, whereas regedit
            // reads hex(2) as an expandable string.
            return bytes;
        }

        private static string Format(object value)
        {
            if (value is string s) return "\"" + Escape(s) + "\"";
            if (value is int || value is uint || value is short || value is byte || value is bool)
                return "dword:" + unchecked((uint)Convert.ToInt64(value)).ToString("x8");
            if (value is long || value is ulong) return "hex(b):" + Hex(BitConverter.GetBytes(Convert.ToInt64(value)));
            if (value is string[] list) return "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Join("\0", list) + "\0\0"));
            if (value is byte[] bytes) return "hex:" + Hex(bytes);
            throw new ArgumentException("no registry type for " + value.GetType());
        }

        private static string Hex(byte[] bytes)
        {
            return string.Join(",", bytes.Select(b => b.ToString("x2")));
        }

        private static void Save(SortedDictionary<string, Dictionary<string, object>> keys)
        {
            var path = FilePath;
            if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("PHONE_REGISTRY names no phone-state file");
            // The file is written as UTF-8 with no byte-order mark, while regedit writes version-5
            // files as UTF-16 little-endian; Load reads either, since File.ReadAllLines detects a
            // byte-order mark.
            var text = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
            foreach (var key in keys)
            {
                text.Append("\r\n[").Append(Hive).Append(key.Key).Append("]\r\n");
                foreach (var value in key.Value)
                    text.Append(value.Key.Length == 0 ? "@" : "\"" + Escape(value.Key) + "\"").Append('=').Append(Format(value.Value)).Append("\r\n");
            }
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>The value as stored (string, int, long, byte[] or string[]), or null where absent.</summary>
        public static object Get(string key, string name)
        {
            lock (Gate)
            {
                Dictionary<string, object> values;
                object value;
                return Load().TryGetValue(Norm(key), out values) && values.TryGetValue(name ?? "", out value) ? value : null;
            }
        }

        public static string GetString(string key, string name)
        {
            var value = Get(key, name);
            return value == null ? null : value is string[] list ? string.Join("\n", list) : value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int? GetDword(string key, string name)
        {
            var value = Get(key, name);
            if (value is int || value is long) return unchecked((int)Convert.ToInt64(value));
            int parsed;
            return value is string s && int.TryParse(s, out parsed) ? parsed : (int?)null;
        }

        public static void Set(string key, string name, object value)
        {
            lock (Gate)
            {
                var keys = Load();
                Dictionary<string, object> values;
                if (!keys.TryGetValue(Norm(key), out values)) keys[Norm(key)] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // A bool is stored as dword 1 or 0 and a uint as its int bits (0xFFFFFFFF gives
                // -1), whereas RegistryKey.SetValue stores a bool as the string "True" or "False".
                values[name ?? ""] = value is uint u ? unchecked((int)u) : value is bool b ? (b ? 1 : 0) : value;
                Save(keys);
            }
        }

        public static bool Delete(string key, string name)
        {
            lock (Gate)
            {
                var keys = Load();
                Dictionary<string, object> values;
                if (!keys.TryGetValue(Norm(key), out values) || !values.Remove(name ?? "")) return false;
                Save(keys);
                return true;
            }
        }

        public static bool KeyExists(string key)
        {
            lock (Gate) return Load().ContainsKey(Norm(key));
        }

        /// <summary>Names of the direct subkeys of a key (a key counts where any key below it is in the file).</summary>
        public static List<string> SubKeys(string key)
        {
            var prefix = Norm(key) + "\\";
            lock (Gate)
                return Load().Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(k => k.Substring(prefix.Length).Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<string> ValueNames(string key)
        {
            Dictionary<string, object> values;
            lock (Gate)
                return Load().TryGetValue(Norm(key), out values) ? values.Keys.ToList() : new List<string>();
        }

        /// <summary>
        /// The phone starts the app or agent of this name on this phone state (the host; a test once it has
        /// written its phone state): Environment.OSVersion gives the phone's build, [Software\PhoneStub\Device]
        /// "OSVersion" (absent: this machine's), and the app's isolated store (.NET's own) is the folder
        /// "&lt;phone-state file&gt;.&lt;app&gt;" beside the file, its settings read anew.
        /// </summary>
        public static void Start(string app)
        {
            var os = GetString(@"Software\PhoneStub\Device", "OSVersion");
            machineOs = machineOs ?? Environment.OSVersion;
            // Runtime internals: the value that Environment.OSVersion caches, and the root of the user stores.
            typeof(Environment).GetField("s_osVersion", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, os == null ? machineOs : new OperatingSystem(PlatformID.WinCE, new Version(os)));
            if (string.IsNullOrEmpty(FilePath)) return;
            typeof(IsolatedStorageFile).Assembly.GetType("System.IO.IsolatedStorage.Helper")
                .GetField("s_userRootDirectory", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Path.GetFullPath(FilePath) + "." + app);
            IsolatedStorageSettings.applicationSettings = null;
        }
    }
}
