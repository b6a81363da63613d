// Stand-in: the phone shell's toasts and tiles (Microsoft.Phone.Shell); what they show goes to PhoneStub.PhoneRecord.
using System;
using System.Collections.Generic;
using System.Linq;
using PhoneStub;

namespace Microsoft.Phone.Shell
{
    public class ShellToast
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public Uri NavigationUri { get; set; }

        public void Show()
        {
            PhoneRecord.Add("toast", Title + " | " + Content + " | " + NavigationUri);
        }
    }

    /// <summary>A tile's new content; a null property leaves the tile's content as it is.</summary>
    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class FlipTileData : ShellTileData
    {
        public int? Count { get; set; }
        public Uri BackgroundImage { get; set; }
        public Uri SmallBackgroundImage { get; set; }
        public Uri BackBackgroundImage { get; set; }
        public string BackTitle { get; set; }
        public string BackContent { get; set; }
        public string WideBackContent { get; set; }
        public Uri WideBackgroundImage { get; set; }
        public Uri WideBackBackgroundImage { get; set; }
    }

    public class IconicTileData : ShellTileData
    {
        public int? Count { get; set; }
        public string WideContent1 { get; set; }
        public string WideContent2 { get; set; }
        public string WideContent3 { get; set; }
    }

    /// <summary>The app's tiles on the start screen: the app's own tile ("/") first, then pinned ones.</summary>
    public class ShellTile
    {
        private static readonly List<ShellTile> Tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative)) };

        private ShellTile(Uri navigationUri)
        {
            NavigationUri = navigationUri;
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { lock (Tiles) return Tiles.ToList(); }
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>Pins a new tile (recorded as "pin: uri", then its data as an update).</summary>
        public static void Create(Uri navigationUri, ShellTileData initialData, bool supportsWideTile)
        {
            var tile = new ShellTile(navigationUri);
            lock (Tiles) Tiles.Add(tile);
            PhoneRecord.Add("pin", navigationUri + (supportsWideTile ? " (wide)" : ""));
            tile.Update(initialData);
        }

        /// <summary>Records the tile's URI and each property the data sets ("Name=value").</summary>
        public void Update(ShellTileData data)
        {
            var set = data.GetType().GetProperties().Where(p => p.GetValue(data) != null)
                .Select(p => p.Name + "=" + p.GetValue(data));
            PhoneRecord.Add("tile", NavigationUri + " " + data.GetType().Name + " " + string.Join(", ", set));
        }
    }
}
