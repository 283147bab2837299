/*
 * Converts non-negative longs to and from base-36 text using digits 0-9 then A-Z. Encode takes
 * remainders least significant first and pushes them on a stack so they come out most significant
 * first; Decode reverses the string, upper-cases it and sums each digit's value times a power of
 * 36.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Logs.Internal.Util
{
    public class LogFileUniqueId : ILogFileUniqueId
    {
        /// <summary>
        /// A character's index here is its digit value, and the array's length, 36, is the base.
        /// </summary>
        private static readonly char[] CharList = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();

        public string Encode(long input)
        {
            if (input < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(input), input, "The value cannot be negative.");
            }
            if (input == 0)
            {
                return "0";
            }
            // Example: 100 gives remainder 28 ('S'), then 2 ('2'); the stack yields "2S".
            Stack<char> returnValue = new Stack<char>();
            while (input != 0)
            {
                returnValue.Push(CharList[input % CharList.Length]);
                input /= CharList.Length;
            }
            return new string(returnValue.ToArray());
        }

        public long Decode(string input)
        {
            if (input.Length == 0)
            {
                throw new ArgumentException("The value cannot be empty.", nameof(input));
            }
            // Twelve base-36 digits reach at most about 4.7e18, below long.MaxValue, so the sum
            // cannot overflow.
            if (input.Length > 12)
            {
                throw new ArgumentException("The value cannot have more than 12 characters.", nameof(input));
            }

            // A first character '0' (code 48) decodes to 0 without reading the rest; Encode only
            // starts with '0' for the value 0. The body returns on its first pass.
            while (input[0] == 48)
            {
                return 0;
            }
            
            char[] backward = new char[input.Length];
            for (int i = 0; i < backward.Length; i++)
            {
                // Upper-casing lets lower-case letters decode like upper-case ones.
                backward[i] = char.ToUpper(input[input.Length - i - 1]);
            }
            
            long result = 0;
            for (int i = 0, j = 0; i < backward.Length; i++)
            {
                int digit, position;
                // Linear search for the digit's value; position stays -1 when the character is not
                // in the list.
                for (digit = 0, position = -1; digit < CharList.Length; digit++)
                {
                    if (backward[i] != CharList[digit])
                    {
                        continue;
                    }
                    
                    position = digit;
                    break;
                }
                if (position < 0)
                {
                    throw new ArgumentException(string.Format("The character '{0}' is not valid.", backward[i]), nameof(input));
                }
                // j is the place from the least significant end: "2S" reversed is "S2", giving
                // 28*1 + 2*36 = 100.
                result += position * (long)Math.Pow(CharList.Length, j++);
            }

            return result;
        }
    }
}
