namespace DalteNo.TeamServerMessages
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Raw SHA1 values of counted application libraries.
	/// </summary>
	[DataContract]
	public class ApplicationInventoryLibrary
	{
		/// <summary>
		/// Hash is kept as given; null until set.
		/// </summary>
		[DataMember(Name = "sha1")]
		public string Sha1 { get; set; } = null;

		/// <summary>
		/// How many times this library was counted.
		/// </summary>
		[DataMember(Name = "count")]
		public long Count { get; set; }
	}
}
