namespace LanlaTra.Protect.Rules.Xss.Decoding
{
    /// <summary>
    /// Decodes JavaScript escapes and then HTML5 entity values in an input value.
    /// </summary>
    public class InputDecoder
    {
        private readonly Html5EntityDecoder entityDecoder = new Html5EntityDecoder();

        /// <summary>
        /// Attempts to decode and then return the input value; returns the original value if nothing is decoded.
        /// </summary>
        public string Decode(string value)
        {
            // Null or empty values are returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Script escapes are decoded before entities, so entities produced by unescaping are
            // also decoded, but escapes revealed by entity decoding are not.
            value = JavaScriptEscapeUtil.ReplaceJavaScriptEscapes(value, out _);
            value = entityDecoder.Decode(value, out _);
            return value;
        }
    }
}
