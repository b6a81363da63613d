namespace ElneVo
{
    using Com.Nokia.StandbyScreen;

    /// <summary>
    /// Values start at 1, so a zeroed BitDepth matches no member.
    /// </summary>
    public enum BitDepth
    {
        /// <summary>
        /// B/W Mode
        /// </summary>
        Depth1BPP = 1,

        /// <summary>
        /// Color Mode
        /// </summary>
        Depth3BPP = 2,
    }
}
