// Stand-in: the phone theme's resources in Application.Resources; light or dark and the accent colour
// come from the phone state (Software\PhoneStub\Theme "Light", "AccentColor"), else the phone's defaults.
using System.Windows;
using System.Windows.Media;

namespace PhoneStub
{
    internal static class Theme
    {
        internal static void Fill(ResourceDictionary r)
        {
            bool light = PhoneState.GetDword(@"Software\PhoneStub\Theme", "Light") == 1;
            r["PhoneLightThemeVisibility"] = light ? Visibility.Visible : Visibility.Collapsed;
            r["PhoneDarkThemeVisibility"] = light ? Visibility.Collapsed : Visibility.Visible;
            var accent = (SolidColorBrush)Brush.Parse(PhoneState.GetString(@"Software\PhoneStub\Theme", "AccentColor") ?? "#FF1BA1E2");
            var foreground = (SolidColorBrush)Brush.Parse(light ? "#DE000000" : "#FFFFFFFF");
            var background = (SolidColorBrush)Brush.Parse(light ? "#FFFFFFFF" : "#FF000000");
            r["PhoneAccentColor"] = accent.Color;
            r["PhoneForegroundColor"] = foreground.Color;
            r["PhoneBackgroundColor"] = background.Color;
            r["PhoneAccentBrush"] = accent;
            r["PhoneForegroundBrush"] = foreground;
            r["PhoneBackgroundBrush"] = background;
            r["PhoneFontFamilyNormal"] = new FontFamily("Segoe WP");
            r["PhoneFontFamilyLight"] = new FontFamily("Segoe WP Light");
            r["PhoneFontFamilySemiLight"] = new FontFamily("Segoe WP SemiLight");
            r["PhoneFontFamilySemiBold"] = new FontFamily("Segoe WP Semibold");
            r["PhoneFontSizeSmall"] = 18.667;
            r["PhoneFontSizeNormal"] = 20.0;
            r["PhoneFontSizeMedium"] = 22.667;
            r["PhoneFontSizeMediumLarge"] = 25.333;
            r["PhoneFontSizeLarge"] = 32.0;
            r["PhoneFontSizeExtraLarge"] = 42.667;
            r["PhoneFontSizeExtraExtraLarge"] = 72.0;
        }
    }
}
