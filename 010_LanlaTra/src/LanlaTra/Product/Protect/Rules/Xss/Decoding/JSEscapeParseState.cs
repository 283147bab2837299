/*
 * States for parsing JavaScript escape sequences, grouped into a slash state and u, x and
 * long-form branches. None has value zero, so a default-initialized state is None.
 */
namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
    /// <summary>
    /// The parse states for JS escape sequences
    /// </summary>
    public enum JSEscapeParseState
    {
        None,

        SlashFound,

        UFound,
        OpenCurly,
        OpenCurlyLeadingZero,
        UnicodeSixFound,
        UnicodeSevenFound,
        UnicodeBothDigits,

        XFound,
        HexSixFound,
        HexSevenFound,

        LongFirstZero,
        LongSecondZero,
        LongSixFound,
        LongSevenFound,
    }
}
