/*
 * Checks an If-Modified-Since header against the fixed 29-character layout "Www, DD Mon YYYY
 * HH:MM:SS ZZZ". Each helper checks only character classes and separators at fixed positions.
 * Names and numeric ranges are never checked, so a value with the right shape, such as letters in
 * place of a real month name, passes. The length check must run first, because the helpers index
 * up to position 28 without bounds checks.
 */
using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header If-Modified-Since
    /// </summary>
    public class IfModifiedSinceValidator : HeaderValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            // Surrounding whitespace is removed before the length test, so a padded but otherwise
            // well-formed value passes.
            value = value.Trim();
            // Exactly 29 characters are required, which means a two-digit day and a three-letter
            // zone; "GMT" fits, but a one-digit day does not.
            if (value.Length != 29)
            {
                return false;
            }

            if (!CheckWeekday(value))
            {
                return false;
            }

            if (!CheckDate(value))
            {
                return false;
            }

            if (!CheckMonth(value))
            {
                return false;
            }

            if (!CheckYear(value))
            {
                return false;
            }

            if (!CheckTime(value))
            {
                return false;
            }

            if (!CheckTimezone(value))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Covers positions 17 to 28. It repeats the hour, minute, second and space checks, then
        /// requires three ASCII letters at 26 to 28 for the zone.
        /// </summary>
        private static bool CheckTimezone(string value)
        {
            for (int i = 17; i < 19; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }

            if (value[19] != ':')
            {
                return false;
            }

            for (int i = 20; i < 22; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }

            if (value[22] != ':')
            {
                return false;
            }

            for (int i = 23; i < 25; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }

            if (value[25] != ' ')
            {
                return false;
            }

            // Only the zone's shape is tested, so any three ASCII letters pass.
            for (int i = 26; i < 29; i++)
            {
                if (!IsASCIILetter(value[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Positions 17 to 25: two digits, ':', two digits, ':', two digits and a space; values
        /// such as 99 pass.
        /// </summary>
        private static bool CheckTime(string value)
        {
            for (int i = 17; i < 19; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }

            if (value[19] != ':')
            {
                return false;
            }

            for (int i = 20; i < 22; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }

            if (value[22] != ':')
            {
                return false;
            }

            for (int i = 23; i < 25; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }

            if (value[25] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Positions 12 to 16: a four-digit year followed by a space.
        /// </summary>
        private static bool CheckYear(string value)
        {
            for (int i = 12; i < 16; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }

            if (value[16] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Positions 8 to 11: three ASCII letters for the month and a space; the letters are not
        /// compared to month names.
        /// </summary>
        private static bool CheckMonth(string value)
        {
            for (int i = 8; i < 11; i++)
            {
                if (!IsASCIILetter(value[i]))
                {
                    return false;
                }
            }

            if (value[11] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Positions 5 to 7: a two-digit day of month and a space.
        /// </summary>
        private static bool CheckDate(string value)
        {
            for (int i = 5; i < 7; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }

            if (value[7] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Positions 0 to 4: three ASCII letters, a comma and a space.
        /// </summary>
        private static bool CheckWeekday(string value)
        {
            for (int i = 0; i < 3; i++)
            {
                if (!IsASCIILetter(value[i]))
                {
                    return false;
                }
            }

            if (value[3] != ',')
            {
                return false;
            }

            if (value[4] != ' ')
            {
                return false;
            }

            return true;
        }
    }
}
