/*
 * Abstract char equality comparer with static presets for ordinal, invariant-culture and
 * current-culture matching, each with or without case sensitivity, plus a factory for any other
 * culture.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DalteNo.Utilities.AhoCorasick
{
    public abstract class CharComparer : EqualityComparer<char>
    {
        /// <summary>
        /// These four comparers are built once when the type is first used and then shared by every
        /// caller.
        /// </summary>
        private static readonly CharComparer _ordinalIgnoreCase = new OrdinalCharComparer(true);
        private static readonly CharComparer _ordinal = new OrdinalCharComparer(false);
        private static readonly CharComparer _invariantCultureIgnoreCase = new CultureCharComparer(CultureInfo.InvariantCulture, true);
        private static readonly CharComparer _invariantCulture = new CultureCharComparer(CultureInfo.InvariantCulture, false);

        public static CharComparer OrdinalIgnoreCase => _ordinalIgnoreCase;

        public static CharComparer Ordinal => _ordinal;

        public static CharComparer InvariantCultureIgnoreCase => _invariantCultureIgnoreCase;

        public static CharComparer InvariantCulture => _invariantCulture;

        /// <summary>
        /// Built anew on each access, so the comparer uses whatever CultureInfo.CurrentCulture is
        /// at that moment.
        /// </summary>
        public static CharComparer CurrentCulture => new CultureCharComparer(CultureInfo.CurrentCulture, false);

        public static CharComparer CurrentCultureIgnoreCase => new CultureCharComparer(CultureInfo.CurrentCulture, true);

        public static CharComparer Create(CultureInfo cultureInfo, bool ignoreCase)
        {
            return new CultureCharComparer(cultureInfo, ignoreCase);
        }
    }
}
