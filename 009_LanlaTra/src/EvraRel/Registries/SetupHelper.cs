/*
 * Builds DryIoc setups whose condition decides whether a registration applies, by passing runtime
 * facts to a predicate the caller supplies.
 */
using DalteNo.Utilities;
using DryIoc;

namespace EvraRel.Registries
{
    public static class SetupHelper
    {
        public delegate bool LocalClientSetupConditionPredicate(bool isAzure, bool isContainer);

        public static Setup BuildLocalClientSetupCondition(LocalClientSetupConditionPredicate predicate)
        {
            return Setup.With(condition: request =>
            {
                // IRuntimeUtil is resolved from the requesting container each time the condition
                // is checked. Azure, .NET Core or not running IIS-only each count as a container;
                // on plain IIS with the full framework both flags are false.
                var runtimeUtil = request.Container.Resolve<IRuntimeUtil>();
                var isAzure = runtimeUtil.AzureEnvironment;
                var isContainer = isAzure || runtimeUtil.NetCore || !runtimeUtil.IisOnly;
                return predicate.Invoke(isAzure, isContainer);
            });
        }
    }
}
