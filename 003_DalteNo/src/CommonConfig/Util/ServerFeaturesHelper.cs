/*
 * Compares old and new server feature settings to decide whether an application restart is needed.
 */
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace DalteNo.CommonConfig.Util
{
  	public static class ServerFeaturesHelper
	{
		/*
		   Determines if a config change requires the agent to restart the instrumented application.
		*/
		public static bool DoesServerChangeRequireAppRestart(Features featureConfig, Features newConfig)
		{
			bool areAssessStatesSame = featureConfig.Assess.Enabled == newConfig.Assess.Enabled;
			bool areProtectStatesSame = featureConfig.Protect.Enabled == newConfig.Protect.Enabled;
			bool areSanitizersSame = CollectionUtil.IsSameList(featureConfig.Assess.Sanitizers, newConfig.Assess.Sanitizers);
			bool areValidatorsSame = CollectionUtil.IsSameList(featureConfig.Assess.Validators, newConfig.Assess.Validators);

			// Any single difference forces a restart: Assess or Protect enablement, the Assess
			// sanitizer or validator lists, or Inventory as judged by its Equals. For example, a
			// change to the validators alone still returns true.
			return (!areAssessStatesSame || !areProtectStatesSame || !areSanitizersSame || !areValidatorsSame || !featureConfig.Inventory.Equals(newConfig.Inventory));
		}
	}
}
