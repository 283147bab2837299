namespace LanlaTra.Product.Protect.Rules.Xxe
{
    /// <summary>
    /// Values of XmlTextReaderImpl's parsing-function fields (read as int by
    /// <see cref="XmlTextReaderImplReflector"/>) that mark the start and end of a whole-document read.
    /// </summary>
    public static class ParsingFunction
    {
        public const int Empty = 0;
        public const int ChildDocumentParsingFunc = 4;
        public const int XmlDeclarationFragment = 5;
        public const int DocAttributesFragment = 7;
    }
}
