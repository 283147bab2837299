/*
 * Kinds of body input: none, a string or a char array. None is zero, so it is the default.
 */
namespace LanlaTra.Sensors.BodyParsing
{
    public enum BodyParsingInputType
    {
        None,
        String,
        CharArray
    }
}
