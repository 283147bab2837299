/*
 * Models the reply to an application create request: a success flag, messages, the settings the
 * server returns and any reactions.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
	[DataContract]
	public class AppCreateResponse
	{
		[DataMember( Name = "success" ) ]
		public bool Success { get; set; }

		[DataMember( Name = "messages" ) ]
		public IList<string> Messages { get; set; }

		[DataMember( Name = "settings" ) ]
		public AppCreationSettings Settings { get; set; }

		[DataMember( Name = "reactions" ) ]
		public IList<Reaction> Reactions { get; set; }

		#region Overrides
		/// <summary>
		/// Equality needs the same runtime type, equal Success, Messages lists accepted by
		/// CollectionUtil.IsSameList and Settings equal under object.Equals, which also treats two
		/// nulls as equal; Reactions is not compared.
		/// </summary>
		public override bool Equals( object obj )
		{
			return obj is AppCreateResponse rsp && GetType() == obj.GetType() ?
				Success == rsp.Success &&
				CollectionUtil.IsSameList( Messages, rsp.Messages ) &&
				object.Equals( Settings, rsp.Settings ) : false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		#endregion Overrides
	}
}
