/*
 * Describes one IP filter entry, readable as protobuf with tags 1 to 5 and as a data contract
 * under the keys id, expires, ip, name and uuid.
 */
namespace DalteNo.TeamServerMessages.Protect
{
	using System.Runtime.Serialization;
	using ProtoBuf;

	[ProtoContract, DataContract]
	public class IPFilter
	{
		private long _id;
		private long _expires;
		private string _ip;
		private string _name;
		private string _uuid;

		/// <summary>
		/// Protobuf tag numbers identify fields on the wire, so renumbering one stops data written
		/// with the old number from being read into it.
		/// </summary>
		[ProtoMember(1), DataMember(Name = "id")]
		public long Id
		{
			get { return _id; }
			set { _id = value; }
		}

		[ProtoMember(2), DataMember(Name = "expires")]
		public long Expires
		{
			get { return _expires; }
			set { _expires = value; }
		}

		[ProtoMember(3), DataMember(Name = "ip")]
		public string IP
		{
			get { return _ip; }
			set { _ip = value; }
		}

		[ProtoMember(4), DataMember(Name = "name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		[ProtoMember(5), DataMember(Name = "uuid")]
		public string Uuid
		{
			get { return _uuid; }
			set { _uuid = value; }
		}

		public override bool Equals(object obj)
		{
			// Every one of the five fields must match, with strings compared ordinally and
			// case-sensitively.
			return (obj != null) && (GetType() == obj.GetType()) &&
				((this == obj) || (Id == ((IPFilter)obj).Id) && (Expires == ((IPFilter)obj).Expires) &&
				(IP == ((IPFilter)obj).IP) && (Name == ((IPFilter)obj).Name) && (Uuid == ((IPFilter)obj).Uuid));
		}
		
		public override int GetHashCode() => base.GetHashCode();
	}
}
