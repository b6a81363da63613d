/*
 * Horizontal placement options, so default(HorizontalAlignment) is AlignmentCenter (0).
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum HorizontalAlignment
    {
        AlignmentCenter,

        AlignmentLeft,

        AlignmentRight
    }
}
