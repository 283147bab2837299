/*
 * Checks a URL value, giving an error message when it is invalid.
 */
namespace DalteNo.Configurations.Validation
{
    public interface ITelrarioUrlValidator
    {
        bool IsValid(string value, out string error);
    }
}
