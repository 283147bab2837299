/*
 * Holds one user input pulled from a request body: its kind, a label, its slash-joined location
 * path and its value; the constructor leaves Value, OriginalObject and CharArray for callers to
 * set.
 */
namespace LanlaTra.Product.Shared.BodyParsing
{
    public class BodyParsingInput
    {
        public BodyParsingInputType InputType { get; set; }
        public string OriginalObject { get; set; }
        public string ObjectGraphPath { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public char[] CharArray { get; set; }

        public BodyParsingInput(BodyParsingInputType inputType, string name, string objectGraphPath)
        {
            InputType = inputType;
            Name = name;
            ObjectGraphPath = objectGraphPath;
        }
    }
}
