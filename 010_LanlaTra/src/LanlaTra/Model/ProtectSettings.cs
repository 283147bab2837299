using DalteNo.TeamServerMessages.Protect;
using System.Collections.Generic;

namespace LanlaTra.Model
{
    /// <summary>
    /// Data for protect related settings.
    /// </summary>
    public class ProtectSettings
    {
        /// <summary>
        /// Gets or sets the log enhancers.
        /// </summary>
        public List<LogEnhancer> LogEnhancers { get; set; }
        /// <summary>
        /// Gets or sets the ip denylists.
        /// </summary>
        public List<IPFilter> IpDenylists { get; set; }
        /// <summary>
        /// Gets or sets the ip allowlists.
        /// </summary>
        public List<IPFilter> IpAllowlists { get; set; }
        /// <summary>
        /// Gets or sets the rule definitions.
        /// </summary>
        public List<ProtectRuleDefinition> RuleDefinitions { get; set; }
        /// <summary>
        /// Gets or sets the bot blocks.
        /// </summary>
        public List<BotBlockDefinition> BotBlocks { get; set; }
        /// <summary>
        /// Gets or sets whether protect is enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Create a <see cref="ProtectSettings"/> object.
        /// </summary>
        /// <param name="features"><see cref="ProtectFeatures"/> to copy.</param>
        public ProtectSettings(ProtectFeatures features)
        {
            // The lists are assigned by reference, so changes to the features' lists show through
            // here.
            LogEnhancers = features.LogEnhancers;
            IpDenylists = features.IpDenylists;
            IpAllowlists = features.IpAllowlists;
            // Missing rule definitions and bot blocks become empty lists so callers can iterate
            // them without null checks.
            RuleDefinitions = features.RuleDefinitions ?? new ();
            BotBlocks = features.BotBlocks ?? new ();
            Enabled = features.Enabled;
        }
    }
}
