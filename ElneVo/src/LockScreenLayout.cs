/*
 * Three layout choices, so a zero-initialized field reads as LayoutNormal.
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum LockScreenLayout
    {
        LayoutNormal,

        LayoutEA,
        
        LayoutEAWesternNum
    }
}
