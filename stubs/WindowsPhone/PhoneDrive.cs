// Stand-in: the phone's drive C:\ on this machine: the folder that [Software\PhoneStub\PhoneDrive] "C" names, relative to the phone-state file's folder.
using System;
using System.IO;
using System.Linq;

namespace PhoneStub
{
    public static class PhoneDrive
    {
        private const string Facts = @"Software\PhoneStub\PhoneDrive";

        /// <summary>
        /// This machine's path of a phone path "C:\...". Names match as on the phone, in any case: an
        /// entry that exists is taken whatever its case. Throws where the phone state maps no folder.
        /// </summary>
        public static string Map(string phonePath)
        {
            var root = PhoneState.GetString(Facts, "C");
            if (string.IsNullOrEmpty(root)) throw new DirectoryNotFoundException("the phone state maps no folder to C:\\ (" + phonePath + ")");
            var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(PhoneState.FilePath)), root);
            foreach (var name in phonePath.Substring(3).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var next = Path.Combine(path, name);
                if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(path))
                    next = Directory.EnumerateFileSystemEntries(path).FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) ?? next;
                path = next;
            }
            return path;
        }
    }
}
