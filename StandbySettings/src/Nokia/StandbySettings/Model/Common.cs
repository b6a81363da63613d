namespace Nokia.StandbySettings.Model
{
    public static class Common
    {
        /// <summary>
        /// Ids of this app's own pinboard entries: registered internal Glance apps (0 to 9999, the
        /// subkeys under GlanceApps) and the built-in text app.
        /// </summary>
        public enum InternalGlanceAppId
        {
            LockScreen = 0,
            HelloWorld = 10000
        }
    }
}
