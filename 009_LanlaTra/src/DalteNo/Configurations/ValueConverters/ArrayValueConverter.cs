namespace DalteNo.Configurations.ValueConverters
{
    using System;

    /// <summary>
    /// Converts a comma-separated string to a collection of trimmed strings.
    /// </summary>
    public class ArrayValueConverter : IValueConverter
    {
        /// <summary>
        /// The delimiter for the strings.
        /// </summary>
        private static readonly char[] Delimiter = new char[] { ',' };

        /// <summary>
        /// The array type.
        /// </summary>
        private readonly Type arrayType = typeof(string[]);

        /// <summary>
        /// Gets the format.
        /// The return value is a type because the interface method 
        /// <see cref="TryConvert(string, out object)"/> can assign the 
        /// correct type dynamically.
        /// 
        /// It is not feasable to store a member value like <c>object result</c> 
        /// since the value may not be a primitive type.
        /// For example, <code>object result</code> is fine for primitive
        /// types such as <c>boolean</c>, but it is not suitable to store
        /// a <see cref="DalteNo.TeamServerMessages.Sanitizer"/> type 
        /// in a member variable, as the type must be converted, and a
        /// particular object cannot be directly assigned to a strongly typed
        /// member variable.
        /// </summary>
        public virtual Type Format
        {
            get
            {
                // The same Type instance is returned on every call; callers can compare it against
                // typeof(string[]) to pick this converter.
                return this.arrayType;
            }
        }

        /// <summary>
        /// Gets the array.
        /// </summary>
        /// <param name="value">The comma-delimited string value.</param>
        /// <param name="result">The array result.</param>
        /// <returns>
        /// True if the result has values, false, otherwise.
        /// </returns>
        public virtual bool TryConvert(string value, out object result)
        {
            // Null and "" both report failure with a null result; any non-empty input succeeds,
            // even "," which yields an empty array.
            if (string.IsNullOrEmpty(value))
            {
                result = null;
                return false;
            }

            // Empty entries are removed before trimming, so a whitespace-only entry such as the
            // middle of "a, ,b" survives as an empty string after the trim.
            var split = value.Split(ArrayValueConverter.Delimiter, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < split.Length; i++)
            {
                // Trimming in place reuses the split array, so the returned array is exactly the
                // split result with whitespace stripped from each element.
                split[i] = split[i].Trim();
            }

            result = split;
            return true;
        }
    }
}
