/*
 * Kinds of configuration issue; None is 0 and the rest take 1 to 8 in listed order, so inserting
 * one renumbers later members.
 */
namespace DalteNo.Configurations.Validation
{
    public enum ConfigErrorType
    {
        None = 0,
        InvalidYamlSyntax,
        UnrecognizedKey,
        InvalidUriValue,
        InvalidValue,
        MutuallyExclusiveSessionKeys,
        InvalidCsvValue,
        InvalidMetadataValue,
        MissingSetting,
    }
}
