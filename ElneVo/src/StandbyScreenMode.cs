/*
 * Four screen modes, so a zero-initialized field reads as Off (0).
 */
namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    public enum StandbyScreenMode
    {
        Off,
        AlwaysOn,
        SwitchOffTimer,
        ForcedBatterySaverSwitchOffTimer
    }
}
