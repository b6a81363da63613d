/*
 * Pairs an icon URI with a value, both strings that default to null.
 */
namespace ElneVo
{
    public struct LockScreenBadge
    {
        public string IconURI;
        public string Value;
    }
}
