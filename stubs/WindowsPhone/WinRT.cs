// Stand-in: WinRT members the parts call: the app's local folder (the app's isolated store, as
// IsolatedStorageFile sees it), shared files by token, and the installed packages of the phone state.
// Installed packages: keys Software\PhoneStub\InstallationManager\Packages\<ProductId> ("Name",
// "Thumbnail" = a file path); shared files: Software\PhoneStub\SharedStorageAccessManager\<token>
// ("Path"). Relative paths are relative to the phone-state file's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading.Tasks;
using PhoneStub;

namespace Windows.Storage
{
    public enum NameCollisionOption
    {
        ReplaceExisting = 1
    }

    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();

        public static ApplicationData Current
        {
            get { return current; }
        }

        public StorageFolder LocalFolder { get; } = new StorageFolder();
    }

    /// <summary>The app's local folder: the app's isolated store.</summary>
    public sealed class StorageFolder
    {
        internal StorageFile Write(string name, byte[] content)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile(name, FileMode.Create, FileAccess.Write))
                stream.Write(content, 0, content.Length);
            return new StorageFile(name);
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
    }
}

namespace Windows.Phone.Storage.SharedAccess
{
    using Windows.Storage;

    public static class SharedStorageAccessManager
    {
        internal const string Key = @"Software\PhoneStub\SharedStorageAccessManager\";

        internal static string PathOf(string fileToken)
        {
            string path = PhoneState.GetString(Key + fileToken, "Path");
            if (path == null)
                throw new FileNotFoundException("No shared file for token " + fileToken);
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(PhoneState.FilePath)), path);
        }

        public static string GetSharedFileName(string fileToken)
        {
            return Path.GetFileName(PathOf(fileToken));
        }

        public static Task<StorageFile> CopySharedFileAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option, string fileToken)
        {
            return Task.FromResult(destinationFolder.Write(desiredNewName, File.ReadAllBytes(PathOf(fileToken))));
        }
    }
}

namespace Windows.ApplicationModel
{
    using Windows.Phone.Storage.SharedAccess;

    public sealed class PackageId
    {
        public string ProductId { get; internal set; }
        public string Name { get; internal set; }
    }

    public sealed class Package
    {
        internal const string Key = @"Software\PhoneStub\InstallationManager\Packages\";

        public PackageId Id { get; internal set; }

        /// <summary>Shares the package's thumbnail file and returns the token that names it.</summary>
        public string GetThumbnailToken()
        {
            string path = PhoneState.GetString(Key + Id.ProductId, "Thumbnail");
            if (path == null)
                throw new FileNotFoundException("Package has no thumbnail");
            string token = Guid.NewGuid().ToString("N");
            PhoneState.Set(SharedStorageAccessManager.Key + token, "Path", path);
            return token;
        }

        public void Launch(string parameters)
        {
            PhoneRecord.Add("launch", Id.ProductId + parameters);
        }
    }
}

namespace Windows.Phone.Management.Deployment
{
    using Windows.ApplicationModel;

    public static class InstallationManager
    {
        public static IEnumerable<Package> FindPackages()
        {
            return PhoneState.SubKeys(Package.Key).Select(id => new Package
            {
                Id = new PackageId { ProductId = id, Name = PhoneState.GetString(Package.Key + id, "Name") }
            }).ToList();
        }
    }
}
