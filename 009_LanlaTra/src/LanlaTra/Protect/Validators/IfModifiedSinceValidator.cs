using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Ported from CS3 - Validates an If-Modified-Since header meets these requirements:
    /// `Syntax: If-Modified-Since: <day-name>, <day> <month> <year> <hour>:<minute>:<second> GMT`
    /// </summary>
    public class IfModifiedSinceValidator : HeaderValidator
    {
        /// <summary>
        /// Validates an If-Modified-Since header meets these requirements:
        /// `Syntax: If-Modified-Since: <day-name>, <day> <month> <year> <hour>:<minute>:<second> GMT`.
        /// </summary>
        /// <param name="value">the header to validate</param>
        /// <returns>true if the header is legal, else false</returns>
        public override bool IsSafe(string value)
        {
            // Trimming first means surrounding whitespace never counts toward the fixed length, so
            // " Sun, 06 Nov 1994 08:49:37 GMT " still passes.
            value = value.Trim();

            // check length
            if (value.Length == 29)
            {
                // day-name = day of the week as three letter abbriviation
                return ValidateDayName(value) &&
                    ValidateDay(value) &&
                    ValidateMonth(value) &&
                    ValidateYear(value) &&
                    ValidateTime(value) &&
                    ValidateTimeAndTimezone(value);
            }
            return false;
        }

        /// <summary>
        /// Time followed by the three letter timezone
        /// </summary>
        /// <param name="iterator">string iterator</param>
        /// <returns>true is it parses as such, else false</returns>
        private static bool ValidateTimeAndTimezone(string iterator)
        {
            // two digit hour
            for (var i = 17; i < 19; i++)
            {
                if (!IsASCIINumber(iterator[i]))
                {
                    return false;
                }
            }


            // colon
            if (iterator[19] != ':')
            {
                return false;
            }

            // two digit minut
            for (var i = 20; i < 22; i++)
            {
                if (!IsASCIINumber(iterator[i]))
                {
                    return false;
                }
            }

            // colon
            if (iterator[22] != ':')
            {
                return false;
            }

            // two digit second
            for (var i = 23; i < 25; i++)
            {
                if (!IsASCIINumber(iterator[i]))
                {
                    return false;
                }
            }

            if (iterator[25] != ' ')
            {
                return false;
            }

            // three letter timezone (GMT)
            for (var i = 26; i < 29; i++)
            {
                if (!IsASCIILetter(iterator[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Time
        /// </summary>
        /// <param name="iterator">string iterator</param>
        /// <returns>true is it parses as such, else false</returns>
        private static bool ValidateTime(string iterator)
        {
            // two digit hour
            for (var i = 17; i < 19; i++)
            {
                if (!IsASCIINumber(iterator[i]))
                {
                    return false;
                }
            }


            // colon
            if (iterator[19] != ':')
            {
                return false;
            }

            // two digit minut
            for (var i = 20; i < 22; i++)
            {
                if (!IsASCIINumber(iterator[i]))
                {
                    return false;
                }
            }

            // colon
            if (iterator[22] != ':')
            {
                return false;
            }

            // two digit second
            for (var i = 23; i < 25; i++)
            {
                if (!IsASCIINumber(iterator[i]))
                {
                    return false;
                }
            }

            if (iterator[25] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 4 digit year
        /// </summary>
        /// <param name="iterator">string iterator</param>
        /// <returns>true is it parses as such, else false</returns>
        private static bool ValidateYear(string iterator)
        {
            for (var i = 12; i < 16; i++)
            {
                // four digit year
                if (!IsASCIINumber(iterator[i]))
                {
                    return false;
                }
            }

            // ' '
            if (iterator[16] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Month
        /// </summary>
        /// <param name="iterator">string iterator</param>
        /// <returns>true is it parses as such, else false</returns>
        private static bool ValidateMonth(string iterator)
        {
            for (var i = 8; i < 11; i++)
            {
                // three char condition (Feb/Nov)
                if (!IsASCIILetter(iterator[i]))
                {
                    return false;
                }
            }

            // ' '
            if (iterator[11] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 2 digit day
        /// </summary>
        /// <param name="iterator">string iterator</param>
        /// <returns>true is it parses as such, else false</returns>
        private static bool ValidateDay(string iterator)
        {
            for (var i = 5; i < 7; i++)
            {
                // two digit day
                if (!IsASCIINumber(iterator[i]))
                {
                    return false;
                }
            }

            // ' '
            if (iterator[7] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Day name
        /// </summary>
        /// <param name="iterator">string iterator</param>
        /// <returns>true is it parses as such, else false</returns>
        private static bool ValidateDayName(string iterator)
        {
            for (var i = 0; i < 3; i++)
            {
                // abbrieviation (three letters, Sat, Sun, Fri)
                if (!IsASCIILetter(iterator[i]))
                {
                    return false;
                }
            }

            // comma
            if (iterator[3] != ',')
            {
                return false;
            }

            // space
            if (iterator[4] != ' ')
            {
                return false;
            }

            return true;
        }
    }
}
