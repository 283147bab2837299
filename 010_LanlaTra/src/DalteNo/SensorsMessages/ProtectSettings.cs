/*
 * Carries the protect feature data: log enhancers, IP deny and allow lists, rule definitions and
 * bot blocks.
 */
using DalteNo.TeamServerMessages.Protect;
using System.Collections.Generic;

namespace DalteNo.SensorsMessages
{
	public class ProtectSettings
	{
		/// <summary>
		/// Defaults to true, so an instance made by the parameterless constructor counts as enabled
		/// while all its lists stay null.
		/// </summary>
		public bool Enabled { get; set; } = true;

		public ProtectSettings() { }

		public ProtectSettings(ProtectFeatures features)
		{
			// The lists are assigned by reference, so this object and the features object share
			// the same list instances.
			LogEnhancers = features.LogEnhancers;
			IpDenylists = features.IpDenylists;
			IpAllowlists = features.IpAllowlists;
			RuleDefinitions = features.RuleDefinitions;
			BotBlocks = features.BotBlocks;
			Enabled = features.Enabled;
		}

		public List<LogEnhancer> LogEnhancers { get; set; }

		public List<IPFilter> IpDenylists { get; set; }

		public List<IPFilter> IpAllowlists { get; set; }

		public List<ProtectRuleDefinition> RuleDefinitions { get; set; }

		public List<BotBlockDefinition> BotBlocks { get; set; }
	}
}
