/*
 * Holds one parsed request-body input: its type, name and object-graph path, plus optional value
 * and text fields.
 */
namespace LanlaTra.Product.Shared.BodyParsing
{
    public class BodyParsingInput
    {
        public BodyParsingInputType InputType { get; set; }

        public string? OriginalObject { get; set; }

        public string? ObjectGraphPath { get; set; }

        public string? Name { get; set; }

        public string? Value { get; set; }

        public char[]? CharArray { get; set; }

        /// <summary>
        /// Only type, name and path are set here; the remaining properties stay null until
        /// assigned.
        /// </summary>
        public BodyParsingInput(BodyParsingInputType inputType, string? name, string? objectGraphPath)
        {
            InputType = inputType;
            Name = name;
            ObjectGraphPath = objectGraphPath;
        }
    }
}
