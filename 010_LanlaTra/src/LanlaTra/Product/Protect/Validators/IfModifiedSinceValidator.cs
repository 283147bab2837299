namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// If-Modified-Since header validator.
    /// </summary>
    public class IfModifiedSinceValidator : HeaderValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // A null value throws; trimming lets surrounding whitespace through.
            value = value.Trim();

            // A 29-character length fits the fixed layout "Sun, 06 Nov 1994 08:49:37 GMT". Every
            // Check method below indexes by that layout, so the length test must run first to
            // prevent IndexOutOfRangeException.
            switch (value.Length)
            {
                // This is the only valid character length for If-Modified-Since headers
                case 29:
                    // Only shapes are checked: letters where names go and digits where numbers go.
                    // "Xyz, 99 Abc 0000 99:99:99 QQQ" passes.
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

                default: return false;
            }
        }

        /// <summary>
        /// Validates Timezone is last section of value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if timezone is valid; otherwise, false.</returns>
        private static bool CheckTimezone(string value)
        {
            // The first part repeats CheckTime, covering positions 17–25; the only new check is
            // positions 26–28 as three letters.
            var i = 17;
            while (i < 19)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }

                i++;
            }

            if (value[19] != ':')
            {
                return false;
            }

            var j = 20;
            while (j < 22)
            {
                if (!IsASCIINumber(value[j]))
                {
                    return false;
                }

                j++;
            }

            if (value[22] != ':')
            {
                return false;
            }

            var k = 23;
            while (k < 25)
            {
                if (!IsASCIINumber(value[k]))
                {
                    return false;
                }

                k++;
            }

            if (value[25] != ' ')
            {
                return false;
            }

            var m = 26;
            while (m < 29)
            {
                if (!IsASCIILetter(value[m]))
                {
                    return false;
                }

                m++;
            }

            return true;
        }

        /// <summary>
        /// Validates the hours/minutes/seconds portion of value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if portion is valid; otherwise, false.</returns>
        private static bool CheckTime(string value)
        {
            // Positions 17–18, 20–21 and 23–24 are digits, 19 and 22 are ':', and 25 is the space
            // before the zone.
            var i = 17;
            while (i < 19)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }

                i++;
            }

            if (value[19] != ':')
            {
                return false;
            }

            var j = 20;
            while (j < 22)
            {
                if (!IsASCIINumber(value[j]))
                {
                    return false;
                }

                j++;
            }

            if (value[22] != ':')
            {
                return false;
            }

            var k = 23;
            while (k < 25)
            {
                if (!IsASCIINumber(value[k]))
                {
                    return false;
                }

                k++;
            }

            if (value[25] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the year portion of value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if the value contains a 4 letter year.</returns>
        private static bool CheckYear(string value)
        {
            // Positions 12–15 hold the year digits and position 16 a space.
            var i = 12;
            while (i < 16)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }

                i++;
            }

            if (value[16] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the month portion of value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if the value contains a 3 letter month.</returns>
        private static bool CheckMonth(string value)
        {
            // Positions 8–10 hold the month letters and position 11 a space.
            var i = 8;
            while (i < 11)
            {
                if (!IsASCIILetter(value[i]))
                {
                    return false;
                }

                i++;
            }

            if (value[11] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the date portion of value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if the date portion is valid; otherwise, false.</returns>
        private static bool CheckDate(string value)
        {
            // Positions 5–6 hold two day digits and position 7 a space, so a single-digit day
            // fails the length check first.
            var i = 5;
            while (i < 7)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }

                i++;
            }

            if (value[7] != ' ')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the value starts with a 3 letter weekday.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if first 3 letters are a valid weekday.</returns>
        private static bool CheckWeekday(string value)
        {
            // Positions 0–2 hold weekday letters, followed by ", " at positions 3–4.
            var i = 0;
            while (i < 3)
            {
                if (!IsASCIILetter(value[i]))
                {
                    return false;
                }

                i++;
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
