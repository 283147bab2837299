/*
 * Assessment-type rule built from a skip-analysis policy entry, keeping name, signature and
 * actionId in Rule plus a settable RestrictedToGet flag.
 */
namespace DalteNo.Policy {
    public class SkipAnalysisRule : Rule {
        public SkipAnalysisRule(string name, string sig, bool restrictedToGet, int actionId) : base(name, sig, RuleType.Assessment, actionId) {
            RestrictedToGet = restrictedToGet;
        }

        bool _restrictedToGet;
        public bool RestrictedToGet {
            get {
                return _restrictedToGet;
            }
            set {
                _restrictedToGet = value;
            }
        }
    }
}
