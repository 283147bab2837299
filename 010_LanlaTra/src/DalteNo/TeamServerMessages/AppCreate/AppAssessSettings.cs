/*
 * Holds the assessment settings block of an application settings message, with each property
 * mapped to its JSON name by data contract attributes.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.AppCreate
{
	[DataContract]
	public class AppAssessSettings
	{
		[DataMember( Name = "controls" ) ]
		public List<string> Controls { get; set; }

		[DataMember( Name = "usedControls" ) ]
		public List<string> UsedControls { get; set; }

		[DataMember( Name = "disabledRules" ) ]
		public List<string> DisabledRules { get; set; }

		[DataMember( Name = "session_id" ) ]
		public string EndorsedSessionId { get; set; }
		#region Overrides
		/// <summary>
		/// Two instances are equal only when they have exactly the same runtime type and
		/// CollectionUtil.IsSameList accepts their DisabledRules; Controls, UsedControls and
		/// EndorsedSessionId play no part.
		/// </summary>
		public override bool Equals( object obj )
		{
			return obj is AppAssessSettings assess && GetType() == obj.GetType() ?
				CollectionUtil.IsSameList( DisabledRules, assess.DisabledRules ) : false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		#endregion Overrides
	}
}
