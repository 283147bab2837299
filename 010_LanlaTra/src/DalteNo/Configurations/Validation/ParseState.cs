/*
 * States of a parser: reading a key, a value, or quoted text.
 */
namespace DalteNo.Configurations.Validation
{
    public enum ParseState
    {
        Key = 0,
        Value = 1,
        Quotes = 2,
    }
}
