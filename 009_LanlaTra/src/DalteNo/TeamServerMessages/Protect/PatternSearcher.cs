/*
 * Describes one pattern rule: an id, a description, an impact score, the pattern text, a case
 * flag, and lists of languages and of mandatory and prohibited features. It is readable as
 * protobuf with tags 1 to 8 and as a data contract. RegexPattern holds a Regex that neither
 * serializer fills, so it stays null after a rule is read until code assigns it.
 */
namespace DalteNo.TeamServerMessages.Protect
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using System.Text.RegularExpressions;
	using ProtoBuf;

	[ProtoContract, DataContract]
	public class PatternSearcher
	{
		private string _id;
		private string _description;
		private ImpactScore _score;
		private string _pattern;
		private bool _caseSensitive;
		private List<string> _languages;
		private List<string> _mandatoryFeatures;
		private List<string> _prohibitedFeatures;

		private Regex _regexPattern;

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
		/// The tag order differs from KeywordSearcher: here the score is tag 3 and the pattern text
		/// is tag 4.
		/// </summary>
		[ProtoMember(3), DataMember(Name = "score")]
		public ImpactScore Score
		{
			get { return _score; }
			set { _score = value; }
		}
		
		/// <summary>
		/// The JSON key is value, the same key KeywordSearcher uses for its keyword text.
		/// </summary>
		[ProtoMember(4), DataMember(Name = "value")]
		public string Pattern
		{
			get { return _pattern; }
			set { _pattern = value; }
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
		
		[ProtoIgnore]
		public Regex RegexPattern { get => _regexPattern; set => _regexPattern = value; }

		/// <summary>
		/// Returns Id, which is null when unset.
		/// </summary>
		public override string ToString() => Id;
	}
}
