/*
 * Checks an If-Modified-Since value against a fixed 29-character layout by position only. IsSafe
 * trims the value, rejects any other length, then runs the positional checks in turn and stops at
 * the first failure. Each check tests character classes and separators at fixed indexes, so the
 * length test must come first to keep the indexing in range. Values are not checked for meaning,
 * so "Xyz, 99 Abc 0000 99:99:99 ABC" passes.
 */
using System;

namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// This is the format of the DTG value to be present in the header:
    /// Day-of-week, dd Mon yyyy hh:mm:ss GMT
    /// </summary>
    /// <example>
    /// Wed, 25 May 2016 20:59:58 GMT 
    /// </example>
    public class IfModifiedSinceValidator : HeaderValidator
    {
        public override bool IsSafe(string value)
        {
            value = value.Trim();
            // "Wed, 25 May 2016 20:59:58 GMT" is exactly 29 characters. A one-digit day such as "5
            // May" gives 28, so the value is rejected.
            if (value.Length != 29)
            {
                return false;
            }
            if (!CheckWeekday(value)) { return false; }
            if (!CheckDate(value)) { return false; }
            if (!CheckMonth(value)) { return false; }
            if (!CheckYear(value)) { return false; }
            if (!CheckTime(value)) { return false; }
            if (!CheckTimezone(value)) { return false; }
            return true;
        }

        /// <summary>
        /// Repeats the time tests on indexes 17 to 25, then requires ASCII letters at 26 to 28. Any
        /// three letters pass, not only "GMT".
        /// </summary>
        private static bool CheckTimezone(string value)
        {
            for (int i = 17; i < 19; i++)
            {
                if (!IsASCIINumber(value[i])) { return false; };
            }
            if (value[19] != ':') { return false; }
            for (int i = 20; i < 22; i++)
            {
                if (!IsASCIINumber(value[i])) { return false; };
            }
            if (value[22] != ':') { return false; }
            for (int i = 23; i < 25; i++)
            {
                if (!IsASCIINumber(value[i])) { return false; };
            }
            if (value[25] != ' ') { return false; }
            for (int i = 26; i < 29; i++)
            {
                if (!IsASCIILetter(value[i])) { return false; };
            }
            return true;
        }

        private static bool CheckTime(string value)
        {
            for (int i = 17; i < 19; i++)
            {
                if (!IsASCIINumber(value[i])) { return false; };
            }
            if (value[19] != ':') { return false; }
            for (int i = 20; i < 22; i++)
            {
                if (!IsASCIINumber(value[i])) { return false; };
            }
            if (value[22] != ':') { return false; }
            for (int i = 23; i < 25; i++)
            {
                if (!IsASCIINumber(value[i])) { return false; };
            }
            if (value[25] != ' ') { return false; }
            return true;
        }

        /// <summary>
        /// The four year digits sit at indexes 12 to 15, followed by a space at 16.
        /// </summary>
        private static bool CheckYear(string value)
        {
            for (int i = 12; i < 16; i++)
            {
                if (!IsASCIINumber(value[i])) { return false; };
            }
            if (value[16] != ' ') { return false; }
            return true;
        }

        private static bool CheckMonth(string value)
        {
            for (int i = 8; i < 11; i++)
            {
                if (!IsASCIILetter(value[i])) { return false; };
            }
            if (value[11] != ' ') { return false; }
            return true;
        }

        private static bool CheckDate(string value)
        {
            for (int i = 5; i < 7; i++)
            {
                if (!IsASCIINumber(value[i])) { return false; };
            }
            if (value[7] != ' ') { return false; }
            return true;
        }

        /// <summary>
        /// For example, "Wed, " fills indexes 0 to 4.
        /// </summary>
        private static bool CheckWeekday(string value)
        {
            for (int i = 0; i < 3; i++)
            {
                if (!IsASCIILetter(value[i])) { return false; };
            }
            if (value[3] != ',') { return false; }
            if (value[4] != ' ') { return false; }
            return true;
        }
    }
}
