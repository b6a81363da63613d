/*
 * Five draw patterns, numbered 0 (SinglePixel) to 4 (HorizontalStripe).
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum ScaledImageDrawPattern
    {
        SinglePixel,

        VerticalStripe,

        DiagonalStripe,

        Block,

        HorizontalStripe
    }
}
