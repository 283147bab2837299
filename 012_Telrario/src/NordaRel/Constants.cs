/*
 * Exposes one shared string constant whose value is ".NET".
 */
using System;

namespace NordaRel
{
    public static class Constants
    {
        /// <summary>
        /// Being const, this value is built into each assembly that reads it, so those callers need
        /// a rebuild after a change.
        /// </summary>
        public const String APPLICATION_LANGUAGE = ".NET";
    }
}
