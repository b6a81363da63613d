/*
 * Two display modes, where Mode3bit is 0 and Mode1bit is 1.
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum DisplayMode
    {
        Mode3bit,
        Mode1bit,
    }
}
