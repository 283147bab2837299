/*
 * Checks a comma-separated value, giving an error message when it is invalid.
 */
namespace DalteNo.Configurations.Validation
{
    public interface ICsvValidator
    {
        bool IsValid(string value, out string error);
    }
}
