/*
 * Holds one recorded caching directive: whether it came from a header or a META tag, its name, and
 * the captured text.
 */
namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules
{
    public class CacheInstruction
    {
        public string InstructionType { get; set; }

        public string InstructionName { get; set; }

        public string Value { get; set; }

        public CacheInstruction(string instructionType, string instructionName, string value)
        {
            InstructionType = instructionType;
            InstructionName = instructionName;
            Value = value;
        }
    }
}
