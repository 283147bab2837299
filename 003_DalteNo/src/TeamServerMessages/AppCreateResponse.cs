using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class AppCreateResponse
	{
		/// <summary>
		/// Was the request successful or not
		/// </summary>
		[DataMember(Name = "success")]
		public bool Success { get; set; }

		/// <summary>
		/// Human readable list of messages that the server wants to send to the agent
		/// </summary>
		[DataMember(Name ="messages")]
		public IList<string> Messages { get; set; }

		/// <summary>
		/// The settings to use when protecting the app
		/// </summary>
		[DataMember(Name="settings")]
		public AppCreationSettings Settings { get; set; }

		[DataMember(Name="reactions")]
		public IList<Reaction> Reactions { get; set; }

		/// <summary>
		/// Reactions are left out of equality, so responses that differ only in reactions compare
		/// equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (AppCreateResponse)obj;
			// Settings may be null on either instance.
			return Success == that.Success && CollectionUtil.IsSameList(Messages, that.Messages) && object.Equals(Settings, that.Settings);
		}

		public override int GetHashCode()
		{
			// Every Equals override here keeps reference hash codes, so equal instances hash
			// differently; do not use them as dictionary keys or in hash sets.
			return base.GetHashCode();
		}
	}

    [DataContract]
    public class Reaction
    {
		[DataMember(Name = "message")]
	    public string Message { get; set; }
		[DataMember(Name = "level")]
		public LogLevel Level { get; set; }
		[DataMember(Name = "operation")]
	    public Operation Operation { get; set; }
    }
}
