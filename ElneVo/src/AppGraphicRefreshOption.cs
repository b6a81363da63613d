/*
 * Six refresh choices, implicitly numbered from 0 (ContentRedraw) to 5 (ContentRedrawQuickTimers).
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum AppGraphicRefreshOption
    {
        ContentRedraw,

        ContentOnly,
        
        ContentRedrawTimers,
        
        ContentRedrawNoMaximize,
        
        ContentOnlyPendingMaximize,

        ContentRedrawQuickTimers
    }
}
