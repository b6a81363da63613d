// Stand-in: the phone theme's resources in Application.Resources; light or dark and the accent colour
// come from the phone state (Software\PhoneStub\Theme "Light", "AccentColor"), else the phone's defaults.
using System.Windows;

namespace PhoneStub
{
    internal static class Theme
    {
        internal static void Fill(ResourceDictionary r)
        {
            bool light = PhoneState.GetDword(@"Software\PhoneStub\Theme", "Light") == 1;
            r["PhoneLightThemeVisibility"] = light ? Visibility.Visible : Visibility.Collapsed;
            r["PhoneDarkThemeVisibility"] = light ? Visibility.Collapsed : Visibility.Visible;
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
