/*
 * Two-state choice, so a zero-initialized field reads as NoPersistency.
 */
namespace ElneVo
{
	using Com.Nokia.StandbyScreen;

    public enum GraphicPersistency
    {
        NoPersistency,

        Persist
    }
}
