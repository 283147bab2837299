/*
 * Name constants for the ASP.NET Core dataflow source rules. They cover path base, path, the whole
 * query string and its keys and values, header keys and values, the Referer header value, and
 * cookie keys and values. Being const, the strings are copied into callers at compile time, so an
 * edit only reaches callers once they are rebuilt.
 */
namespace JalveMex.Product.Assess
{
    public static class NetCoreSourceRules
    {
        public const string PathBaseRule = "AspNetCore PathBase";
        public const string PathRule = "AspNetCore Path";
        public const string QuerystringRule = "AspNetCore QueryString";
        public const string QuerystringKeyRule = "AspNetCore QueryString Key";
        public const string QuerystringValueRule = "AspNetCore QueryString Value";
        public const string HeaderKeyRule = "AspNetCore Header Keys";
        public const string HeaderValueRule = "AspNetCore Header Values";
        public const string RefererHeaderValueRule = "AspNetCore Referer Header Value";
        public const string CookieKeyRule = "AspNetCore Cookie Keys";
        public const string CookieValueRule = "AspNetCore Cookies Values";
    }
}
