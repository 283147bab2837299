namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
    /// <summary>
    /// States of the JavaScript escape decoder; each state records how much of an escape sequence
    /// has been read so far. A character that does not fit the current state ends the sequence.
    /// </summary>
    public enum JSEscapeParseState
    {
        // Not waiting for any more chars
        None,

        ///<summary>
        /// Found \
        ///</summary>
        SlashFound,

        ///<summary>
        /// Found \u
        ///</summary>
        UFound,

        ///<summary>
        /// Found \u{
        ///</summary>
        OpenCurly,

        ///<summary>
        /// Found \u{0
        ///</summary>
        OpenCurlyLeadingZero,

        ///<summary>
        /// Found \u0
        ///</summary>
        UnicodeSixFound,

        ///<summary>
        /// Found \u00
        ///</summary>
        UnicodeSevenFound,

        ///<summary>
        /// Found \u{00
        ///</summary>
        UnicodeBothDigits,

        ///<summary>
        /// Found \x
        ///</summary>
        XFound,

        ///<summary>
        /// Found \x{0
        ///</summary>
        HexSixFound,

        ///<summary>
        /// Found \x{00
        ///</summary>
        HexSevenFound,

        ///<summary>
        /// Found \u{01234
        ///</summary>
        LongFirstZero,

        ///<summary>
        /// Found \u{012345
        ///</summary>
        LongSecondZero,

        ///<summary>
        /// Found \u{01234567
        ///</summary>
        LongSixFound,

        ///<summary>
        /// Found \u{012345678
        ///</summary>
        LongSevenFound,
    }
}
