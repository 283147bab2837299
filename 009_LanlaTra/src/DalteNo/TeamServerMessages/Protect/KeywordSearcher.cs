/*
 * Describes one keyword rule: an id, a description, the keyword text, an impact score, a case
 * flag, and lists of languages and of mandatory and prohibited features. It is readable as
 * protobuf with tags 1 to 8 and as a data contract. Equals is not overridden, so two instances
 * compare by reference.
 */
namespace DalteNo.TeamServerMessages.Protect
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using ProtoBuf;

	[ProtoContract, DataContract]
	public class KeywordSearcher
	{
		private string _id;
		private string _description;
		private string _value;
		private ImpactScore _score;
		private bool _caseSensitive;
		private List<string> _languages;
		private List<string> _mandatoryFeatures;
		private List<string> _prohibitedFeatures;

		[ProtoMember(1), DataMember(Name = "id")]
		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		[ProtoMember(2), DataMember(Name = "description")]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		/// <summary>
		/// The JSON key is value, not the property name KeywordWord.
		/// </summary>
		[ProtoMember(3), DataMember(Name = "value")]
		public string KeywordWord
		{
			get { return _value; }
			set { _value = value; }
		}

		[ProtoMember(4), DataMember(Name = "score")]
		public ImpactScore Score
		{
			get { return _score; }
			set { _score = value; }
		}

		[ProtoMember(5), DataMember(Name = "caseSensitive")]
		public bool IsCaseSensitive
		{
			get { return _caseSensitive; }
			set { _caseSensitive = value; }
		}

		[ProtoMember(6), DataMember(Name = "languages")]
		public List<string> Languages
		{
			get { return _languages; }
			set { _languages = value; }
		}

		[ProtoMember(7), DataMember(Name = "mandatoryFeatures")]
		public List<string> MandatoryFeatures
		{
			get { return _mandatoryFeatures; }
			set { _mandatoryFeatures = value; }
		}

		[ProtoMember(8), DataMember(Name = "prohibitedFeatures")]
		public List<string> ProhibitedFeatures
		{
			get { return _prohibitedFeatures; }
			set { _prohibitedFeatures = value; }
		}

		/// <summary>
		/// Returns Id itself, which is null when no id was set.
		/// </summary>
		public override string ToString() => Id;
	}
}
