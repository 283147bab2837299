using System.Collections.Generic;
using System.Linq;
using LanlaTra.Sensors;

namespace DalteNo.Telemetry
{
    /// <summary>
    /// Retrieves names of all rules that have been disabled in current agent configuration.
    /// </summary>
    public class AssessDisabledRulesGetter : IAssessDisabledRulesGetter
    {
        /// <summary>
        /// Null means not yet computed; once filled, even with an empty array, the cached result is
        /// returned from then on.
        /// </summary>
        private string[] _disabledRuleNames;
        private readonly SensorsInitState _sensorsInitState;

        /// <summary>
        /// Constructs an <see cref="AssessDisabledRulesGetter"/>.
        /// </summary>
        /// <param name="sensorsInitState">
        /// Sensors initialization state.
        /// This will be used to determine names of disabled rules.
        /// </param>
        public AssessDisabledRulesGetter(SensorsInitState sensorsInitState)
        {
            _sensorsInitState = sensorsInitState;
        }

        /// <inheritdoc />
        public IEnumerable<string> GetDisabledRuleNames()
        {
            // in the usual case where this method is generally called
            // multiple times - we don't need to same
            // disabled rules twice so we return the values in cache
            if (_disabledRuleNames != null)
                return _disabledRuleNames;

            // if not initialized, we initialize the cache here
            _disabledRuleNames = GetDisabledRuleNamesFromMap(_sensorsInitState);

            // The cache is not locked, so concurrent first calls may each build the array; they
            // build it from the same state, so either result can end up cached.
            return _disabledRuleNames;
        }

        /// <summary>
        /// Retrieves names of all disabled rules from the provided sensors initialization state.
        /// This method will be called only once in the lifetime of application.
        /// </summary>
        /// <param name="sensorsInitState"></param>
        /// <returns></returns>
        private static string[] GetDisabledRuleNamesFromMap(SensorsInitState sensorsInitState)
        {
            // getting map out of sensors init state
            var map = sensorsInitState?.RuleActionMap;

            // if map is null, then there aren't any disabled rules
            var disabledRules = map?.GetDisabledRules();
            // Both a missing init state and a missing rule map end here, so callers always get a
            // non-null array.
            if (disabledRules == null)
            {
                // return an empty enumeration instead
                return new string[0];
            }

            // get names of all disabled rules from map
            var disabledRuleNames = disabledRules
                .Select(i => i.Name).Distinct().ToArray();

            // if for some reason that returned a null, again
            // we replace that with an empty enumeration
            return disabledRuleNames ?? new string[0];
        }
    }
}
