namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    /// <summary>
    /// These members match SystemGraphicRefreshOption in name and order, with values 0 to 2.
    /// Reorder both enums together or neither.
    /// </summary>
    public enum BackgroundGraphicRefreshOption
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
        ContentRedrawTimers,
    }
}
