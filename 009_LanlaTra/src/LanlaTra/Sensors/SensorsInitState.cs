using System;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.Actions;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// Holds the startup settings the sensors work from; each property may still be unset while
    /// initialisation is in progress.
    /// </summary>
    public class SensorsInitState
    {
        /*
         * ConfigAndPolicy - the configuration and policy (CaP) retrieved + processed from platform.
         * 
         * If null, CaP retrieval blocked or timed out, or not yet complete.
         */

        public ConfigPolicyDTO ConfigAndPolicy { get; set; }

        /*
         * ShouldIgnoreApplication - platform informs sensors whether or not this app should be ignored.
         */
        public bool ShouldIgnoreApplication { get; set; }

        /*
         * RuleActionMap - maps rule names (ie, "cmd-injection") to their action state (ie, "PROBE" or "BLOCK")
         * 
         * If null, CaP or the RuleActionMap was not received.
         */
        public RuleActionMap RuleActionMap { get; set; }

        public AppInfo Application { get; set; }

        public AppCreationSettings AppCreationSettings { get; set; }

        /// <summary>
        /// Header checking stays on unless startup explicitly turns it off.
        /// </summary>
        public bool IsHeaderCheckingEnabled { get; set; } = true;

        /// <summary>
        /// Null until startup sets it.
        /// </summary>
        public Version TargetFramework { get; set; }
    }
}
