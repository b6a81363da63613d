/*
 * Scale factors whose numeric value equals the multiplier, from 1 to 4.
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum DrawScale
    {
        Scale1X = 1,
        
        Scale2X = 2,
        
        Scale3X = 3,
        
        Scale4X = 4
    }
}
