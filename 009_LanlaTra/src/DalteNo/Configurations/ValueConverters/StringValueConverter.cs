namespace DalteNo.Configurations.ValueConverters
{
    using System;

    /// <summary>
    /// Converts a string to string.
    /// </summary>
    public class StringValueConverter : IValueConverter
    {
        /// <summary>
        /// The string type.
        /// </summary>
        private readonly Type stringType = typeof(string);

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
                // Callers can match this against typeof(string) to select this converter.
                return this.stringType;
            }
        }

        /// <summary>
        /// Returns the string value.
        /// </summary>
        /// <param name="value">The string value.</param>
        /// <param name="result">The string result.</param>
        /// <returns>
        /// True if the value is not null or empty, false, otherwise.
        /// </returns>
        public virtual bool TryConvert(string value, out object result)
        {
            // The result is assigned even when conversion reports failure, so a null or empty
            // input still comes back as the result.
            result = value;
            // Whitespace-only input such as "  " counts as success because only null and empty are
            // rejected.
            return !string.IsNullOrEmpty(value);
        }
    }
}
