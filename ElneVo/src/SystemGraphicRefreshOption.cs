namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    /// <summary>
    /// These members match BackgroundGraphicRefreshOption in name and order, with values 0 to 2.
    /// Change both enums together to keep them aligned.
    /// </summary>
    public enum SystemGraphicRefreshOption
    {
        /// <summary>
        /// Perform complete content and screen refresh
        /// </summary>
        ContentRedraw,

        /// <summary>
        /// Update content only, do not refresh screen
        /// </summary>
        ContentOnly,

        /// <summary>
        /// Complete content and screen refresh including refresh delay setting
        /// </summary>
        ContentRedrawTimers
    }
}
