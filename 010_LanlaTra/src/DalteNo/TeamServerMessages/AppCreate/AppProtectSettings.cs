/*
 * Holds the virtual patches and protection rules of the defend block, comparing both lists for
 * equality.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.AppCreate
{
	[DataContract]
	public class AppProtectSettings
	{
		[DataMember( Name = "virtualPatches" ) ]
		public IList<VirtualPatch> VirtualPatches { get; set; }

		[DataMember( Name = "protectionRules" ) ]
		public IList<ProtectionRule> ProtectionRules { get; set; }
		#region Overrides
		public override bool Equals( object obj )
		{
			// The ternary yields false when obj is null, another type or a subclass; otherwise
			// both lists must pass CollectionUtil.IsSameList.
			return obj is AppProtectSettings patch && GetType() == obj.GetType() ?
				CollectionUtil.IsSameList( VirtualPatches, patch.VirtualPatches ) &&
				CollectionUtil.IsSameList( ProtectionRules, patch.ProtectionRules ) : false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		#endregion Overrides
	}
}
