/*
 * Describes one bot-blocking entry, readable as protobuf with tags 1 to 3 and as a data contract
 * under the keys bot, caseSensitive and startAnchor.
 */
namespace DalteNo.TeamServerMessages.Protect
{
	using System.Runtime.Serialization;
	using ProtoBuf;

	[ProtoContract, DataContract]
	public class BotBlockDefinition
	{
		private string _bot;
		private bool _caseSensitive;
		private bool _startAnchor;

		[ProtoMember(1), DataMember(Name = "bot")]
		public string Bot
		{
			get { return _bot; }
			set { _bot = value; }
		}

		[ProtoMember(2), DataMember(Name = "caseSensitive")]
		public bool IsCaseSensitive
		{
			get { return _caseSensitive; }
			set { _caseSensitive = value; }
		}

		[ProtoMember(3), DataMember(Name = "startAnchor")]
		public bool IsStartAnchor
		{
			get { return _startAnchor; }
			set { _startAnchor = value; }
		}

		public override bool Equals(object obj)
		{
			// Equal when the runtime types match and either the reference is the same, or Bot
			// (compared ordinally by string ==) and both flags agree.
			return (obj != null) && (GetType() == obj.GetType()) &&
				((this == obj) || (Bot == ((BotBlockDefinition)obj).Bot) &&
				(IsCaseSensitive == ((BotBlockDefinition)obj).IsCaseSensitive) &&
				(IsStartAnchor == ((BotBlockDefinition)obj).IsStartAnchor));
		}
		
		public override int GetHashCode() => base.GetHashCode();
	}
}
