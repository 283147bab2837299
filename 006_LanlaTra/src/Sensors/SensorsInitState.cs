/*
 * Carries sensors initialization results as plain settable properties with no logic; header
 * checking starts enabled, while every other property starts at its type default.
 */
using System;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.Actions;

namespace LanlaTra.Sensors
{
	/// <summary>
	/// Used to store the results of sensors initialization.
	/// </summary>
	public class SensorsInitState
	{
		public ConfigPolicyDTO ConfigAndPolicy { get; set; }
		public bool IsHeaderCheckingEnabled { get; set; } = true;
		public bool ShouldIgnoreApplication { get; set; }
		public RuleActionMap RuleActionMap { get; set; }
		public AppInfo Application { get; set; }
		public AppCreationSettings AppCreationSettings { get; set; }
		public Version TargetFramework { get; set; }
	}
}
