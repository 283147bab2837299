/*
 * An assessment rule built from a skip-analysis entry. Its RestrictedToGet value comes from the
 * restrictedToGet attribute, which is false when absent.
 */
namespace DalteNo.Policy
{
    public class SkipAnalysisRule : Rule
    {
        public bool RestrictedToGet { get; set; }

        public SkipAnalysisRule(string name, string sig, bool restrictedToGet, int actionId) : base(name, sig, RuleType.Assessment, actionId)
        {
            RestrictedToGet = restrictedToGet;
        }
    }
}
