/*
 * Describes a custom plugin by its DLL identity, class, initialize method and request begin and
 * end flags, and carries the assessment rules it adds.
 */
using System.Collections.Generic;

namespace DalteNo.Policy.Custom
{
    public class CustomPlugin
    {
        public CustomPlugin()
        {
            // Starts Rules empty so rules can be added at once; the setter can still replace the
            // list.
            Rules = new List<CustomPluginRule>();
        }

        public string Id { get; set; }

        public string DllName { get; set; }

        public string DllVersion { get; set; }

        public string DllStrongNameKey { get; set; }

        public string ClassName { get; set; }

        public bool ShouldRegisterForRequestBegin { get; set; }

        public bool ShouldRegisterForRequestEnd { get; set; }

        public bool enabled { get; set; }

        public string InitializeMethod { get; set; }

        public IList<CustomPluginRule> Rules { get; set; }
    }


    public class CustomPluginRule : Rule
    {
        /// <summary>
        /// Only the method signature varies: each rule is an enabled, scoped assessment that is not
        /// enter-only and not inherited.
        /// </summary>
        public CustomPluginRule(string methodSig) : base(methodSig, RuleType.Assessment, new CommonRuleDetails(methodSig, enabled: true, enterOnly: false, isScoped: true, inherit: false))
        {
        }
    }
}
