namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    /// <summary>
    /// One cache-related header or meta tag seen in a response, kept for the finding's data
    /// property.
    /// </summary>
    public class CacheInstruction
    {
        public string InstructionType { get; set; }
        public string InstructionName { get; set; }
        public string Value { get; set; }
        
        // instructionType: "Header" for an HTTP headers or "META tag" for an HTML meta tag
        // instructionName: Name of the Attribute in the HTML page (cache-control, expires, pragma)
        public CacheInstruction(string instructionType, string instructionName, string value) 
        {
            InstructionType = instructionType;
            InstructionName = instructionName;
            Value = value;
        }
    }
}
