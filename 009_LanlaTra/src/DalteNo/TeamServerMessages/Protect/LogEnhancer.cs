/*
 * Describes one log enhancer entry with an id, api, format, name, level and type. It is readable
 * as protobuf with tags 1 to 6 and as a data contract keyed by the lowercase field names.
 */
namespace DalteNo.TeamServerMessages.Protect
{
	using System;
	using System.Runtime.Serialization;
	using ProtoBuf;

	[ProtoContract, DataContract]
	public class LogEnhancer
	{
		private long _id;
		private string _api;
		private string _format;
		private string _name;
		private LogLevel _level;
		private LogType _type;

		/// <summary>
		/// Id is a long here, whereas KeywordSearcher and PatternSearcher use string ids.
		/// </summary>
		[ProtoMember(1), DataMember(Name = "id")]
		public long Id
		{
			get { return _id; }
			set { _id = value; }
		}

		[ProtoMember(2), DataMember(Name = "api")]
		public string Api
		{
			get { return _api; }
			set { _api = value; }
		}

		[ProtoMember(3), DataMember(Name = "format")]
		public string Format
		{
			get { return _format; }
			set { _format = value; }
		}
		
		[ProtoMember(4), DataMember(Name = "name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		[ProtoMember(5), DataMember(Name = "level")]
		public LogLevel Level
		{
			get { return _level; }
			set { _level = value; }
		}
		
		[ProtoMember(6), DataMember(Name = "type")]
		public LogType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public override bool Equals(object obj)
		{
			// Equal when the runtime types match and either the reference is shared or all six
			// fields agree. Level and Type use their == operator, and strings compare ordinally.
			return (obj != null) && (GetType() == obj.GetType()) &&
				((this == obj) || (Id == ((LogEnhancer)obj).Id) && (Api == ((LogEnhancer)obj).Api) &&
				(Format == ((LogEnhancer)obj).Format) && (Name == ((LogEnhancer)obj).Name) &&
				(Level == ((LogEnhancer)obj).Level) && (Type == ((LogEnhancer)obj).Type));
		}
		
		public override int GetHashCode() => base.GetHashCode();
	}
}
