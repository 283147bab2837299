using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{

	/// <summary>
	/// This class represents information about the subject object in an event.
	/// </summary>
	[DataContract]
	public class ObjectDTM
	{

		/// <summary>
		/// Whether the object is being tracked by Telrario
		/// </summary>
		[DataMember(Name = "tracked")]
		public bool Tracked { get; set; }
        
		/// <summary>
		/// The response hash for this finding.
		/// </summary>
		[DataMember(Name = "hash")]
		public int Hash { get; set; }
        
		/// <summary>
		/// The value of this object
		/// </summary>
		[DataMember(Name = "value")]
		public string Value { get; set; }

		/// <summary>
		/// A list containing objects that represent how the string was formed, such as appended together with another string
		/// </summary>
		[DataMember(Name = "ranges")]
		public List<EventTaintRangeDTM> Ranges { get; set; }

		/// <summary>
		/// Value and Ranges start empty so that an object with no taint ranges serializes an empty
		/// list and callers can append ranges directly. Tracked and Hash keep their default false
		/// and zero.
		/// </summary>
		public ObjectDTM () {
			Value = "";
			Ranges = new List<EventTaintRangeDTM>();
		}
    }
}
