/*
 * Groups a name, a thumbnail token and a Windows app Package into one record whose properties are
 * all freely settable.
 */
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace ElneVo
{
	internal class PackageMetadata
	{
		public string Name { get; set; }
		public string ThumbnailToken { get; set; }
		public Package App { get; set; }

		public PackageMetadata() {}
	}
}
