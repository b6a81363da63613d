namespace JalvaLio
{
    /// <summary>
    /// When to refresh the content
    /// </summary>
    public enum ContentRefreshOption
    {
        /// <summary>
        /// To redraw just the color selection
        /// </summary>
        ContentRedraw,
        /// <summary>
        /// To redraw the color selection and to get new content
        /// </summary>
        ContentOnly,
        /// <summary>
        /// To redraw color selection, to get new content and to start the clock and timers
        /// </summary>
        ContentRedrawTimers
    }
}
