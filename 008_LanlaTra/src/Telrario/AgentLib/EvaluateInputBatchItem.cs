/*
 * Read-only value, key and type triple with no constructor to set them.
 */
namespace Telrario.AgentLib
{
    public readonly struct EvaluateInputBatchItem
    {
        public string Value { get; }
        public string Key { get; }
        public InputType Type { get; }
    }
}
