// Stand-in: Silverlight's System.Net.HttpUtility, handing on to .NET's WebUtility.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string HtmlEncode(string html)
        {
            return WebUtility.HtmlEncode(html);
        }

        public static string UrlDecode(string url)
        {
            return WebUtility.UrlDecode(url);
        }
    }
}
