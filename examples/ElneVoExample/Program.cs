// Example of ElneVo: an app opens the standby-screen API as itself (the ProductID of its
// WMAppManifest.xml, no token), reads the panel and the sizes, dithers a bitmap it draws and sets it as
// its app graphic, printing each return code; then shows what the authentication check leaves it.
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using ElneVo;
using PhoneStub;

class Program
{
    static int Main()
    {
        if (PhoneState.FilePath == null)
        {
            Console.Error.WriteLine("PHONE_REGISTRY must name a phone-state .reg file (see README.md)");
            return 2;
        }
        // The phone starts an app in its install folder, where its WMAppManifest.xml lies.
        Environment.SetEnvironmentVariable("PHONE_REGISTRY", Path.GetFullPath(PhoneState.FilePath));
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        PhoneState.Start("ElneVoExample");

        Console.WriteLine("app: " + StandbyScreen.GetCurrentApplicationGuid());
        StandbyScreen api;
        try
        {
            api = new StandbyScreen();
        }
        catch (Exception e)
        {
            Console.WriteLine("open: " + e.GetType().Name + ": " + e.Message);
            return 1;
        }

        uint version, width, height;
        Console.WriteLine("GetAPIVersion: " + api.GetAPIVersion(out version) + " " + version);
        Console.WriteLine("GetPanelType: " + api.GetPanelType());
        PanelProperties panel;
        Console.WriteLine("GetPanelProperties: " + api.GetPanelProperties(out panel) + " " + panel.PanelWidthPixels + "x" + panel.PanelHeightPixels
            + " px, " + panel.PanelWidthMm + "x" + panel.PanelHeightMm + " mm, " + panel.Mode);
        Console.WriteLine("AppGraphic supported: " + api.IsFeatureSupported(APIFeature.AppGraphic) + ", SystemGraphic supported: " + api.IsFeatureSupported(APIFeature.SystemGraphic));
        StandbyScreenReturnCode sized = api.GetMaxAppGraphicSize(out width, out height);
        Console.WriteLine("GetMaxAppGraphicSize: " + sized + " " + width + "x" + height);

        // A grey ramp from black to white across the largest app graphic (32x16 where there is none), dithered to the 8 colours.
        WriteableBitmap image = new WriteableBitmap(width > 0 ? (int)width : 32, height > 0 ? (int)height : 16);
        for (int i = 0; i < image.Pixels.Length; i++)
        {
            int grey = 255 * (i % image.PixelWidth) / Math.Max(1, image.PixelWidth - 1);
            image.Pixels[i] = unchecked((int)0xFF000000) | (grey << 16) | (grey << 8) | grey;
        }
        StandbyScreen.DitherImage(image, BitDepth.Depth3BPP, true);
        Console.WriteLine("dithered " + image.PixelWidth + "x" + image.PixelHeight + ": " + image.Pixels.Count(p => (p & 0xFFFFFF) == 0xFFFFFF) + " white pixels");
        Console.WriteLine("IsCurrentAppGraphicProvider: " + api.IsCurrentAppGraphicProvider());
        Console.WriteLine("SetAppGraphic: " + api.SetAppGraphic(image, BitDepth.Depth3BPP, 60, GraphicPersistency.Persist, refresh: AppGraphicRefreshOption.ContentOnly));
        object stored = PhoneState.Get(@"Software\PhoneStub\StandbyScreenInterface\AppGraphic\" + StandbyScreen.GetCurrentApplicationGuid(), "Data");
        Console.WriteLine("service holds: " + (stored == null ? "no app graphic" : ((byte[])stored).Length + " bytes of app graphic"));

        // No token and no test-app GUID: this app is not authenticated, and the gated calls throw.
        try
        {
            api.GetAppGraphicProviderList();
        }
        catch (StandbyScreenException e)
        {
            Console.WriteLine("GetAppGraphicProviderList: " + e.Message);
        }
        try
        {
            new StandbyScreen(new Guid("36f6b388-89e7-4a02-a2ea-e5afc589a694"));
        }
        catch (StandbyScreenException e)
        {
            Console.WriteLine("open as another app: " + e.Message);
        }
        return 0;
    }
}
