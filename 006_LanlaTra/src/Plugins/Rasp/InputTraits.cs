using System;

namespace LanlaTra.Plugins.Rasp
{
    /// <summary>
    /// These are hints that can be given to Rasp rules about properties of the input.  These can be used
    /// to help immediately recognize "safe" values, since most values never cause attacks.
    /// </summary>
    [Flags]
    public enum InputTraits
    {
        /// <summary>
        /// No traits on your input. :-(
        /// </summary>
        None = 0,

        /// <summary>
        /// The input contains only upper and lower case English letters and numerals.
        /// </summary>
        AlphanumericOnly = 0x0004,
        /// <summary>
        /// The input contains at least one space character.
        /// </summary>
        HasSpaces = 0x0008,
        /// <summary>
        /// The input contains at least one new line character.
        /// </summary>
        HasNewLines = 0x0010,
        /// <summary>
        /// The input contains only upper and lower case English letters and numerals, along with spaces.
        /// </summary>
        AlphanumericAndSpacesOnly = 0x0020,
        MULTIPART = 0x0040
    }
}
