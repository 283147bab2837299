/*
 * Groups the defend, assessment, exception and data masking policy blocks of the server settings;
 * equality delegates to each block's own Equals.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
	[DataContract]
	public class AppCreationSettings
	{
		[DataMember( Name = "defend" ) ]
		public AppProtectSettings Protect { get; set; }

		[DataMember( Name = "assessment" ) ]
		public AppAssessSettings Assess { get; set; }

		[DataMember( Name = "exceptions" ) ]
		public AppExclusionSettings Exclusions { get; set; }

		[DataMember(Name = "sensitive_data_masking_policy")]
		public DataMaskingSettings DataMaskingSettings { get; set; }

		#region Overrides
		public override bool Equals( object obj )
		{
			// The static object.Equals returns true when both sides are null or the same reference
			// and false when only one is null, so a missing block matches only another missing
			// block.
			return obj is AppCreationSettings s2 && GetType() == obj.GetType() ?
				Equals( Protect, s2.Protect ) &&
				Equals( Exclusions, s2.Exclusions ) &&
				Equals( Assess, s2.Assess ) &&
				Equals( DataMaskingSettings, s2.DataMaskingSettings ) : false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		#endregion Overrides
	}
}
