namespace LanlaTra.Protect.Rules.Xss.Decoding
{
    /// <summary>
    /// A list of possible states that we read while decoding a JS escape sequence
    /// </summary>
    public enum JSEscapeParseState
    {
        /// <summary>
        /// States of the escape decoder; None is the default value of the enum, so a fresh parser
        /// starts there.
        /// </summary>
        None,
        SlashFound,
        UFound,
        OpenCurly,
        UnicodeSixFound,
        UnicodeSevenFound,
        /// <summary>
        /// Reached once both digits after the six or seven have been read.
        /// </summary>
        UnicodeBothDigits,
        XFound,
        HexSixFound,
        HexSevenFound,
        /// <summary>
        /// The Long states track a longer escape that starts with two zeros before the six or
        /// seven.
        /// </summary>
        LongFirstZero,
        LongSecondZero,
        LongSixFound,
        LongSevenFound
    }
}
