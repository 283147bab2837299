/*
 * Carries the agent feature settings under the keys logLevel, inventory, assessment and defend,
 * and compares two sets of them. IdentifyChangedKeys adds the key agent.logger.level when the log
 * levels differ. It then lets the inventory, assess and protect groups append their own keys to
 * the same list, in that order.
 */
namespace DalteNo.TeamServerMessages
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using DalteNo.TeamServerMessages.Protect;

	[DataContract]
	public class Features
	{
		private LogLevel _logLevel;
		private InventoryFeatures _inventory;
		private AssessFeatures _assess;
		private ProtectFeatures _protect;

		[DataMember(Name="logLevel")]
		public LogLevel LogLevel
		{
			get { return _logLevel; }
			set { _logLevel = value; }
		}

		[DataMember(Name="inventory")]
		public InventoryFeatures Inventory
		{
			get { return _inventory; }
			set { _inventory = value; }
		}

		[DataMember(Name="assessment")]
		public AssessFeatures Assess
		{
			get { return _assess; }
			set { _assess = value; }
		}
		
		[DataMember(Name = "defend")]
		public ProtectFeatures Protect
		{
			get { return _protect; }
			set { _protect = value; }
		}

		public override bool Equals(object obj)
		{
			// Both objects must have the same runtime type. After that, they are equal if they are
			// the same reference, or if LogLevel matches and object.Equals holds for each group,
			// so two null groups match.
			return (obj != null) && (GetType() == obj.GetType()) &&
				((this == obj) || (LogLevel == ((Features)obj).LogLevel) &&
				object.Equals(Inventory, ((Features)obj).Inventory) && object.Equals(Assess, ((Features)obj).Assess) &&
				object.Equals(Protect, ((Features)obj).Protect));
		}
		
		public override int GetHashCode() => base.GetHashCode();

		/// <summary>
		/// Appends to changedKeys without clearing it or removing duplicates, so a list reused
		/// across calls keeps collecting keys.
		/// </summary>
		public void IdentifyChangedKeys(Features featureConfig, List<string> changedKeys)
		{
			if (LogLevel != featureConfig.LogLevel)
			{
				changedKeys.Add("agent.logger.level");
			}
			Inventory.IdentifyChangedKeys(featureConfig.Inventory, changedKeys);
			Assess.IdentifyChangedKeys(featureConfig.Assess, changedKeys);
			Protect.IdentifyChangedKeys(featureConfig.Protect, changedKeys);
		}
	}
}
