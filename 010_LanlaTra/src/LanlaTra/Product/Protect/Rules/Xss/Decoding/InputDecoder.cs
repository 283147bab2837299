/*
 * Normalizes input for XSS scoring by replacing JavaScript escapes first and HTML entities second,
 * so an escape that yields an entity is decoded too; null or empty input returns unchanged.
 */
namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
    public class InputDecoder
    {
        private readonly Html5EntityDecoder _html5EntityDecoder = new Html5EntityDecoder();

        public string Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            value = JavaScriptEscapeUtil.ReplaceJavaScriptEscapes(value, out var _);
            value = _html5EntityDecoder.Decode(value, out var _);
            return value;
        }
    }
}
