/*
 * Normalizes input by replacing JavaScript escapes first and then HTML named references in that
 * result, and returns null or empty input unchanged.
 */
namespace LanlaTra.Protect.Rules.Xss.Decoding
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

            value = JavaScriptEscapeUtil.ReplaceJavaScriptEscapes(value, out _);

            value = _html5EntityDecoder.Decode(value, out _);

            return value;
        }
    }
}
