using System;
using DalteNo.Configurations.Internals.ValueConverters;

namespace DalteNo.Configurations.Validation
{
    /// <summary>
    /// This class contains methods for validating whether a comma or semicolon can be parsed as CSVs.
    /// </summary>
    public class CsvValidator : ICsvValidator
    {
	    private readonly ArrayValueConverter _arrayValueConverter = new ArrayValueConverter();

	    /// <summary>
	    /// Checks whether the passed in object is a valid CSV.
	    /// If there is an error, return false and the error message.
	    /// </summary>
	    /// <param name="value">The value to validate.</param>
	    /// <param name="error">Error message of value is not valid.</param>
	    /// <returns>Boolean indicating whether the value is a valid CSV</returns>
	    public bool IsValid(string value, out string error)
	    {		    
		    // An empty string is reported with the same null message as a null value.
		    if (string.IsNullOrEmpty(value))
		    {
			    error = "Value cannot be null.";
			    return false;
		    }

		    var valid = false;

		    try
		    {
				/*
				 * Use the array value converter to check whether the value is
				 * parsed as an array without error.
				 */
			    object convertedValue;
			    // The converter must both succeed and yield a string array; any other result type
			    // counts as an invalid CSV.
			    if (_arrayValueConverter.TryConvert(value, out convertedValue)
				    && convertedValue as string[] != null)
			    {
				    error = null;
				    valid = true;
			    }
			    else
			    {
				    error = "Value was not a valid CSV.";
			    }
		    }
		    catch (Exception e)
		    {
			    // A converter exception is turned into a validation error instead of propagating,
			    // and the result stays false.
			    error = "Error validating CSV value: " + e.Message;
		    }

		    return valid;
	    }
    }
}
