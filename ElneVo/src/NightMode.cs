namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    /// <summary>
    /// Off is 0, so an unset NightMode reads as off. Keep Off first if these values are stored.
    /// </summary>
    public enum NightMode
    {
        /// <summary>
        /// Night mode is off
        /// </summary>
        Off,
        
        /// <summary>
        /// Night mode according to scheduled global settings for nightmode
        /// </summary>
        Scheduled,
        
        /// <summary>
        /// Night mode is set automatically
        /// </summary>
        Auto,
    }
}
