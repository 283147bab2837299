/*
 * Body input kind: none, string, or char array.
 */
namespace LanlaTra.Product.Shared.BodyParsing
{
    public enum BodyParsingInputType
    {
        None,
        String,
        CharArray,
    }
}
