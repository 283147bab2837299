using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Xxe;
using LanlaTra.Telemetry.Performance;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Times the XXE rule's XML read and DTD parse hooks under the rule's sink metric Id.
    /// </summary>
    public class WrappedXXEProtectRule : WrappedSinkProtectRule<IXXEProtectRule>, IXXEProtectRule
    {
        public WrappedXXEProtectRule(IPerformanceTracker performanceTracker, IConfiguration config, IXXEProtectRule rule)
            : base(performanceTracker, config, rule)
        {
        }

        public void OnXmlRead(object thisObject)
        {
            Track(() => _rule.OnXmlRead(thisObject));
        }

        public void OnDtdParseStart(object thisObject, object[] paramArray)
        {
            Track(() => _rule.OnDtdParseStart(thisObject, paramArray));
        }

        public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
        {
            Track(() => _rule.OnDtdParseEnd(thisObject, paramArray, retObject, isAsync));
        }
    }
}
