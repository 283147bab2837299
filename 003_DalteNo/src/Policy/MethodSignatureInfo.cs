/*
 * Holds a method signature either as a ready-made string or as return type, class, method name and
 * parameter types that GetSignature joins and caches. SigRulesPolicy collects parsed rules
 * together with the signatures and trigger names to disable, which AgentPolicyBuilder.LoadSigRules
 * matches against each rule's MethodSignature and TriggerRule name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DalteNo.Policy {
    public class MethodSignatureInfo {
        private string _signature;

        public MethodSignatureInfo() { }

        public MethodSignatureInfo(string sig) {
            _signature = sig;
        }

        public string ReturnType { get; set; }
        public string ClassType { get; set; }
        public string MethodName { get; set; }
        public string[] ParameterTypes { get; set; }

        /// <summary>
        /// Builds the string only while none is cached, so property changes after the first call
        /// are not reflected; e.g. void, A.B, M and {string,int} give "void A.B.M(string,int)", and
        /// null ParameterTypes gives "()".
        /// </summary>
        public string GetSignature() {
            if (string.IsNullOrEmpty(_signature)) {
                StringBuilder strBuilder = new StringBuilder(ReturnType);

                strBuilder.Append(" ");
                strBuilder.Append(ClassType);
                strBuilder.Append(".");
                strBuilder.Append(MethodName);
                strBuilder.Append("(");

                if (ParameterTypes != null) {
                    for (int i = 0; i < ParameterTypes.Length; i++) {
                        // Parameter types are separated by commas, e.g. "string", "int"
                        // become "(string,int)".
                        if (i > 0) {
                            strBuilder.Append(",");
                        }
                        strBuilder.Append(ParameterTypes[i]);
                    }
                }

                strBuilder.Append(")");

                _signature = strBuilder.ToString();
            }

            return _signature;
        }

        public override string ToString() {
            return GetSignature();
        }
    }

    public class SigRulesPolicy {
        public List<Rule> SigRules { get; private set; }
        public List<string> DisabledSigs { get; private set; }
        public List<string> DisabledTriggers { get; private set; }

        /// <summary>
        /// All three lists start empty, so callers can read Count or call Contains without null
        /// checks.
        /// </summary>
        public SigRulesPolicy() {
            SigRules = new List<Rule>();
            DisabledSigs = new List<string>();
            DisabledTriggers = new List<string>();
        }
    }
}
