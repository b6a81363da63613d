/*
 * Vertical placement options, so a zero-initialized field reads as AlignmentCenter (0).
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum VerticalAlignment
    {
        AlignmentCenter,
        AlignmentTop,
        AlignmentBottom,
    };
}
