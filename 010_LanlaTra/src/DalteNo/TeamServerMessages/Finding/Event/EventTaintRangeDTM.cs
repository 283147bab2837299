using System.Runtime.Serialization;
using DalteNo.Policy.Dataflow;

namespace DalteNo.TeamServerMessages.Finding.Event
{

	/// <summary>
	/// This class represents how the string was formed, such as appended together with another string
	/// </summary>
	[DataContract]
	public class EventTaintRangeDTM
	{
		/// <summary>
		/// The internal tag name for how the string was modified
		/// </summary>
		[IgnoreDataMember]
		private EventTag? _convertedTag;

		/// <summary>
		/// The setter folds LdapsEncoded into LdapEncoded, so reading Tag back after setting
		/// LdapsEncoded yields LdapEncoded. All other values, null included, pass through
		/// unchanged.
		/// </summary>
		[DataMember(Name = "tag")]
		public EventTag? Tag {
			get => _convertedTag;
			set => _convertedTag = value switch
			{
				EventTag.LdapEncoded => EventTag.LdapEncoded,
				EventTag.LdapsEncoded => EventTag.LdapEncoded,
				_ => value
			};
		}

		/// <summary>
		/// The range of this EventTagRange or "&lt;begin&gt;:&lt;end&gt;"
		/// </summary>
		[DataMember(Name = "range")]
		public string Range {get; set; }

		/// <summary>
		/// Tag starts as None, not null, so a fresh range always carries a tag.
		/// </summary>
		public EventTaintRangeDTM() {
			Tag = EventTag.None;
			Range = "";
		}
	}
}
