/*
 * Adds a denylist of strings to the RuleExclusion base, serialized under the JSON key "blacklist",
 * and extends the base equality check and text output with it.
 */
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
	[DataContract]
	public class CodeExclusion : RuleExclusion
	{
		[DataMember( Name = "blacklist" ) ]
		public IList<string> Denylist { get; set; }

		#region Overrides
		public override bool Equals( object obj )
		{
			return obj is CodeExclusion exclusion &&
				GetType() == obj.GetType() &&
				base.Equals( obj ) &&
				CollectionUtil.IsSameList( Denylist, exclusion.Denylist );
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>Returns a string that represents the current object.</summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			// For Denylist ["a", "b"] the appended suffix is ", MatchStrategy: Denylist: a, b"; a
			// null or empty list gives "<NONE>".
			return base.ToString() + ", MatchStrategy: Denylist: " +
				( Denylist != null ? ( Denylist.Count > 0 ? string.Join( ", ", Denylist ) : "<NONE>" ) : "<NONE>" );
		}
		#endregion Overrides
	}
}
