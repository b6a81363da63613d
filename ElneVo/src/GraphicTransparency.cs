/*
 * Two-state choice, so a zero-initialized field reads as NoTransparency.
 */
namespace ElneVo
{
	using Com.Nokia.StandbyScreen;

    public enum GraphicTransparency
    {
        NoTransparency,

        UseTransparency
    }
}
