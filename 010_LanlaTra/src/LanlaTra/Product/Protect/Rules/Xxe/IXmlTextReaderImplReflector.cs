/*
 * Reads a reflected XML text reader's parsing function values, its XML body, and whether its
 * resolver is null.
 */
namespace LanlaTra.Product.Protect.Rules.Xxe
{
    public interface IXmlTextReaderImplReflector
    {
        int GetNextNextParsingFunction(object xmlTextReaderImpl);
        int GetNextParsingFunction(object xmlTextReaderImpl);
        int GetParsingFunction(object xmlTextReaderImpl);
        string GetXmlBody(object xmlTextReaderImpl);
        bool IsResolverNull(object xmlTextReaderImpl);
    }
}
