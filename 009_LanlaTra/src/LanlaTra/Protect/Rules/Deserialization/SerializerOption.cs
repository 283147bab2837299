/*
 * Immutable pair of a serializer option value and its parameter type, both strings set once in the
 * constructor and exposed read-only.
 */
namespace LanlaTra.Protect.Rules.Deserialization
{
    internal class SerializerOption
    {
        private readonly string optionValue;
        private readonly string parameterType;

        internal SerializerOption(string optionValue, string parameterType)
        {
            this.optionValue = optionValue;
            this.parameterType = parameterType;
        }

        internal string OptionValue => optionValue;
        internal string ParameterType => parameterType;
    }
}
