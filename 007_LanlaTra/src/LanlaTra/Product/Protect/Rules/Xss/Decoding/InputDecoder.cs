/*
 * Decodes input in two passes, JavaScript escapes first and then named HTML entities, so that
 * later checks see encoded text in plain form; null or empty input is returned unchanged.
 */
namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
public class InputDecoder
{
    private readonly Html5EntityDecoder _html5EntityDecoder = new Html5EntityDecoder();

    public string Decode(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        bool alreadyDecoded;

        value = JavaScriptEscapeUtil.ReplaceJavaScriptEscapes(value, out alreadyDecoded);
        value = _html5EntityDecoder.Decode(value, out alreadyDecoded);

        return value;
    }
}
}
