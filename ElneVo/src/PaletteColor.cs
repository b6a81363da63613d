/*
 * Eight palette colors numbered 0 (ColorBlack) to 7 (ColorPurple), so every value fits in three
 * bits.
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum PaletteColor
    {
        ColorBlack,
        
        ColorWhite,
        
        ColorRed,
        
        ColorGreen,
        
        ColorBlue,
        
        ColorYellow,
        
        ColorCyan,
        
        ColorPurple
    }
}
