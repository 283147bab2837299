namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// This class saves the input from the object graph parser which will then be sent to the HTTP body processor.
    /// </summary>
    public class BodyParsingInput
    {
        /// <summary>
        /// Gets / Sets the input type
        /// </summary>
        public BodyParsingInputType InputType { get; set; }

        /// <summary>
        /// Gets / Sets the original parameter
        /// </summary>
        public string OriginalObject { get; set; }

        /// <summary>
        /// Gets / Sets the object graph path
        /// </summary>
        public string ObjectGraphPath { get; set; }

        /// <summary>
        /// Gets / Sets the name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets / Sets the value
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets / Sets a char array if one is provided in the object graph
        ///  - may be null
        ///  - may have a length much shorter that typical Value string which
        ///    will be padded with nul chars that should not be passed to sensors
        /// </summary>
        public char[] CharArray { get; set; }

        /**
         * Initializes a new instance of the BodyParsingInput.cs class
         * @param {object} inputType The input type
         * @param {object} name The name
         * @param {object} objectGraphPath The path to the value
         */
        public BodyParsingInput(BodyParsingInputType inputType, string name, string objectGraphPath)
        {
            // OriginalObject, Value and CharArray are not set here. They stay null until a caller
            // assigns them.
            InputType = inputType;
            Name = name;
            ObjectGraphPath = objectGraphPath;
        }
    }
}
