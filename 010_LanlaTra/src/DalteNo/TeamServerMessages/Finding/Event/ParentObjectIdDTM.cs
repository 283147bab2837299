using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{

	/// <summary>
	/// This class is used a child object in an event.
	/// </summary>
	[DataContract]
	public class ParentObjectIdDTM
	{
		/// <summary>
		/// The id of a parent event that has the parent object
		/// </summary>
		[DataMember(Name = "id")]
		public long Id { get; set; }
	}
}
