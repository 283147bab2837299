namespace DalteNo.Configurations.ValueConverters
{
    using System;

    /// <summary>
    /// Converts a string to int.
    /// </summary>
    public class IntValueConverter : IValueConverter
    {
        /// <summary>
        /// The int type.
        /// </summary>
        private readonly Type intType = typeof(int);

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
                // Callers can match this against typeof(int) to select this converter.
                return this.intType;
            }
        }

        /// <summary>
        /// Tries to convert the string value to an int value.
        /// </summary>
        /// <param name="value">The int string.</param>
        /// <param name="result">The int result.</param>
        /// <returns>
        /// True if the result was converted correctly, false, otherwise.
        /// </returns>
        public virtual bool TryConvert(string value, out object result)
        {
            int tryResult;
            // int.TryParse uses the current culture; values outside the Int32 range such as
            // "3000000000" fail rather than wrap around.
            var status = int.TryParse(value, out tryResult);
            // On failure the result is a boxed 0, indistinguishable from a real "0" without
            // checking the returned status.
            result = tryResult;
            return status;
        }
    }
}
