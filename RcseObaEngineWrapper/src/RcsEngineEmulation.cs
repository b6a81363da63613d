using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Phone.Shell;
using RcseObaEngineWrapper.Utils;
using RcseObaEnginePRT;

namespace RcseObaEngineWrapper
{
    // Used where there is no native engine (emulator, testMode): the toast and the tile payloads
    // are shown by the app itself through the phone shell. Without an engine no messages arrive.
    internal class RcsEngineEmulation : IRcseServicesInterface
    {
        private static readonly XNamespace wp = "WPNotification";

        public void SetObserver(IRcseEngineNativeObserver observer)
        {
        }

        public void SetApplicationModeObserver(Object observer)
        {
        }

        public void Close()
        {
        }

        public void StartListening()
        {
            RcseDebugger.Log("Emulation: no engine to listen to");
        }

        public void ShowToast(String guid, String navigationUri, String title, String content)
        {
            ShellToast toast = new ShellToast();
            toast.Title = title;
            toast.Content = content;
            // The full form "app://<guid>/_default#<page>" names this app's page after '#'; without
            // a page the toast starts the app. The stripped form is the page itself.
            String page = navigationUri;
            if (navigationUri.StartsWith("app://"))
            {
                page = navigationUri.Contains("#") ? navigationUri.Substring(navigationUri.IndexOf('#') + 1) : null;
            }
            if (!String.IsNullOrEmpty(page))
            {
                toast.NavigationUri = new Uri(page, UriKind.Relative);
            }
            toast.Show();
        }

        // Each element of the payload's tile sets the tile data property of its name; Action="Clear"
        // sets it empty. The hub token names the app's own tile, any other id is a pinned tile's URI.
        public void UpdateTile(String guid, String tileXml)
        {
            XElement tile = XDocument.Parse(tileXml).Root.Element(wp + "Tile");
            ShellTileData data = (String)tile.Attribute("Template") == "IconicTile" ? (ShellTileData)new IconicTileData() : new FlipTileData();
            foreach (XElement field in tile.Elements())
            {
                PropertyInfo property = data.GetType().GetProperty(field.Name.LocalName);
                String value = (String)field.Attribute("Action") == "Clear" ? String.Empty : field.Value;
                if (property == null)
                {
                    RcseDebugger.Log("Not a tile property: " + field.Name.LocalName);
                }
                else if (property.PropertyType == typeof(Uri))
                {
                    property.SetValue(data, new Uri(value, UriKind.RelativeOrAbsolute));
                }
                else
                {
                    property.SetValue(data, property.PropertyType == typeof(String) ? (Object)value : Int32.Parse(value));
                }
            }

            String id = (String)tile.Attribute("Id");
            ShellTile shellTile = ShellTile.ActiveTiles.FirstOrDefault(t => id == "RcseHubToken" || t.NavigationUri.ToString() == id);
            if (shellTile != null)
            {
                shellTile.Update(data);
            }
            else
            {
                RcseDebugger.Log("No tile pinned for " + id);
            }
        }
    }
}
