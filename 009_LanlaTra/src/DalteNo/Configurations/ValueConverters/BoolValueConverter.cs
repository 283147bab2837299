namespace DalteNo.Configurations.ValueConverters
{
    using System;

    /// <summary>
    /// Converts a string to a boolean.
    /// </summary>
    public class BoolValueConverter : IValueConverter
    {
        /// <summary>
        /// The boolean type.
        /// </summary>
        private readonly Type boolType = typeof(bool);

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
                // Callers can match this against typeof(bool) to select this converter.
                return this.boolType;
            }
        }

        /// <summary>
        /// Tries to convert the string value to a boolean value.
        /// </summary>
        /// <param name="value">The boolean string.</param>
        /// <param name="result">The boolean result.</param>
        /// <returns>
        /// True if the result was converted correctly, false, otherwise.
        /// </returns>
        public virtual bool TryConvert(string value, out object result)
        {
            bool tryResult;
            // bool.TryParse accepts "true" and "false" in any case with surrounding whitespace;
            // "1", "yes" and null all fail.
            var status = bool.TryParse(value, out tryResult);
            // On failure the result is still set to a boxed false, so callers must check the
            // returned status rather than the result to tell "false" from unparseable.
            result = tryResult;
            return status;
        }
    }
}
