/*
 * Mutable result record; MatchedIds holds raw bytes rather than decoded strings.
 */
namespace Telrario.AgentLib
{
    public class EvalResult
    {
        public RuleType RuleType { get; set; }
        public InputType InputType { get; set; }
        public double Score { get; set; }
        public byte[] MatchedIds { get; set; }
    }
}
