/*
 * Accepts a value as CSV when ArrayValueConverter converts it into a string array. Null or empty
 * input is rejected up front, and any exception from the converter becomes a false result carrying
 * its message instead of propagating.
 */
using System;
using DalteNo.Configurations.Internals.ValueConverters;

namespace DalteNo.Configurations.Validation
{
    public class CsvValidator : ICsvValidator
    {
        private readonly ArrayValueConverter _arrayValueConverter = new ArrayValueConverter();
        public bool IsValid(string value, out string error)
        {
            if (string.IsNullOrEmpty(value))
            {
                error = "Value cannot be null.";
                return false;
            }

            try
            {
                var result = _arrayValueConverter.TryConvert(value, out var output);
                var tempPhrase = output as string[];
                // A successful conversion that yields something other than a string array still
                // fails.
                if (result && tempPhrase != null)
                {
                    error = null;
                    return true;
                }
            }
            catch (Exception e)
            {
                error = $"Error validating CSV value: {e.Message}";
                return false;
            }
            error = "Value was not a valid CSV.";
            return false;
        }
    }
}
