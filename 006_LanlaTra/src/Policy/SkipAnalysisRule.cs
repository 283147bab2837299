/*
 * An assessment rule holding a name, a signature and a settable RestrictedToGet flag that is given
 * at construction.
 */
namespace LanlaTra.Policy
{
    public class SkipAnalysisRule : Rule
    {
        public bool RestrictedToGet { get; set; }

        public override string ActionCategory => "SkipAnalysisRule";

        public SkipAnalysisRule(string name, string sig, bool restrictedToGet)
            : base(name, sig, RuleType.Assessment)
        {
            this.RestrictedToGet = restrictedToGet;
        }
    }
}
