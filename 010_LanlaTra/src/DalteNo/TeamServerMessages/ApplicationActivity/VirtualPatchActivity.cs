using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
	/// <summary>
	/// Data model for user input blocked by protection rules.
	/// This contains the number of blocked user inputs in the data set, with attached samples of a subset of the blocked inputs.
	/// </summary>
	[DataContract]
	public class VirtualPatchActivity
	{
		/// <summary>
		/// The number of blocked user inputs in this activity collection.
		/// </summary>
		[DataMember( Name = "blocked" ) ]
		public int NumBlocked { get; set; }

		/// <summary>
		/// A collection of samples of the blocked user inputs.
		/// </summary>
		[DataMember( Name = "samples" ) ]
		public List<ProtectRuleSampleDTM> Samples { get; set; }
	}
}
