/*
 * Defines the application protection settings as one object graph that can be read through JSON or
 * XML data contracts and through protobuf-net. AppCreationSettings holds the protect, assess,
 * exclusion and data-masking sections, and each section holds lists of rules, patches, conditions
 * or exclusions. Each type overrides Equals to compare its contents field by field, with list
 * fields handed to CollectionUtil.IsSameList. VirtualPatchCondition also tests a single request
 * value against its condition. The exclusion types form a hierarchy whose subtypes protobuf-net
 * tells apart through ProtoInclude tags.
 */
using ProtoBuf;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
	/// <summary>
	/// Container class too wrap the request settings
	/// </summary>

	[ProtoContract]
    [DataContract]
    public class AppCreationSettings
	{
		/// <summary>
		/// ProtoMember numbers are the protobuf wire field tags, so changing or reusing one breaks
		/// reading data written with the old numbering; the DataMember names separately fix the
		/// JSON/XML keys.
		/// </summary>
		[ProtoMember(1)]
		[DataMember(Name="defend")]
		public AppProtectSettings Protect { get; set; }

		[ProtoMember(2)]
		[DataMember(Name = "assessment")]
		public AppAssessSettings Assess { get; set; }

		[ProtoMember(3)]
		[DataMember(Name = "exceptions")]
		public AppExclusionSettings Exclusions { get; set; }

        [ProtoMember(4)]
        [DataMember(Name = "sensitive_data_masking_policy")]
        public DataMaskingSettings DataMaskingSettings { get; set; }

        public override bool Equals(object obj)
		{
			if (obj is null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj.GetType() != GetType())
			{
				return false;
			}

			var that = (AppCreationSettings)obj;
			// The static object.Equals handles null sections: two nulls count as equal, one null
			// against a non-null is unequal, and otherwise the section's own Equals decides.
			return Equals(Protect, that.Protect) && Equals(Exclusions, that.Exclusions) && Equals(Assess, that.Assess) && Equals(DataMaskingSettings, that.DataMaskingSettings);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	[ProtoContract]
    [DataContract]
    public class AppAssessSettings
	{
		[ProtoMember(1)]
		[DataMember(Name="controls")]
		public List<string> Controls { get; set; }

		[ProtoMember(2)]
		[DataMember(Name = "usedControls")]
		public List<string> UsedControls { get; set; }

		[ProtoMember(3)]
		[DataMember(Name = "disabledRules")]
		public List<string> DisabledRules { get; set; }

		[ProtoMember(4)]
		[DataMember(Name = "session_id")]
		public string EndorsedSessionId { get; set; }

		/// <summary>
		/// Equality considers DisabledRules only, so two instances that differ just in Controls,
		/// UsedControls or EndorsedSessionId compare equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (AppAssessSettings)obj;
			return CollectionUtil.IsSameList(DisabledRules, that.DisabledRules);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	[ProtoContract]
	[DataContract]
	public class AppProtectSettings
	{
		[ProtoMember(1)]
		[DataMember(Name="virtualPatches")]
		public IList<VirtualPatch> VirtualPatches { get; set; }

		[ProtoMember(2)]
		[DataMember(Name="protectionRules")]
		public IList<ProtectionRule> ProtectionRules { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (AppProtectSettings)obj;
			return CollectionUtil.IsSameList(VirtualPatches, that.VirtualPatches) && CollectionUtil.IsSameList(ProtectionRules, that.ProtectionRules);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

    }

	[ProtoContract]
	[DataContract]
	public class AppExclusionSettings
	{
		[ProtoMember(1)]
		[DataMember(Name="urlExceptions")]
		public IList<UrlExclusion> UrlExclusions { get; set; }

		[ProtoMember(2)]
		[DataMember(Name="inputExceptions")]
		public IList<InputExclusion> InputExclusions { get; set; }

		[ProtoMember(3)]
		[DataMember(Name="codeExceptions")]
		public IList<CodeExclusion> CodeExclusions { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (AppExclusionSettings)obj;
			return CollectionUtil.IsSameList(UrlExclusions, that.UrlExclusions) && CollectionUtil.IsSameList(InputExclusions, that.InputExclusions) && CollectionUtil.IsSameList(CodeExclusions, that.CodeExclusions);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

    }

	[ProtoContract]
	[DataContract]
	public class DataMaskingSettings
    {
        [ProtoMember(1)]
        [DataMember(Name = "mask_http_body")]
        public bool ShouldMaskHttpBody { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "rules")]
        public IList<DataMaskingRule> Rules { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }
            var that = (DataMaskingSettings)obj;
            return ShouldMaskHttpBody == that.ShouldMaskHttpBody && CollectionUtil.IsSameList(Rules, that.Rules);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

	[ProtoContract]
	[DataContract]
	public class DataMaskingRule
    {
		/// <summary>
		/// The property is called Name but is read and written under the JSON key "id".
		/// </summary>
		[ProtoMember(1)]
        [DataMember(Name = "id")]
        public string Name { get; set; }

        [ProtoMember(2)]
        [DataMember(Name = "keywords")]
        public IList<string> Keywords { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }
            var that = (DataMaskingRule)obj;
            return Name == that.Name && CollectionUtil.IsSameList(Keywords, that.Keywords);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

	[ProtoContract]
	[DataContract]
	public class VirtualPatch
	{
		[ProtoMember(1)]
		[DataMember(Name="name")]
		public string Name { get; set; }

		[ProtoMember(2)]
		[DataMember(Name = "uuid")]
		public string Uuid { get; set; }

		[ProtoMember(3)]
		[DataMember(Name="headers")]
		public IList<VirtualPatchCondition> Headers { get; set; }

		[ProtoMember(4)]
		[DataMember(Name="parameters")]
		public IList<VirtualPatchCondition> Parameters { get; set; }


		[ProtoMember(5)]
		[DataMember(Name = "urls")]
		public IList<VirtualPatchCondition> Urls { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var virtualPatch = (VirtualPatch)obj;
			return Name == virtualPatch.Name && Uuid == virtualPatch.Uuid && 
				CollectionUtil.IsSameList(Headers, virtualPatch.Headers) && 
				CollectionUtil.IsSameList(Parameters, virtualPatch.Parameters) && 
				CollectionUtil.IsSameList(Urls, virtualPatch.Urls);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	[ProtoContract]
	[DataContract]
	public class VirtualPatchCondition
	{
		/// <summary>
		/// Cached regex built from Value the first time a MATCHES or DOESNT_MATCH evaluation runs;
		/// it has no DataMember or ProtoMember attribute, so it is not serialized and every
		/// deserialized instance starts with null and builds its own.
		/// </summary>
		System.Text.RegularExpressions.Regex compareRegex;

		[ProtoMember(1)]
		[DataMember(Name="name")]
		public string Name { get; set; }

		[ProtoMember(2)]
		[DataMember(Name="value")]
		public string Value { get; set; }

		/// <summary>
		/// IsRequired makes protobuf-net write the enum even when it holds its default value, so
		/// the field is always present on the wire.
		/// </summary>
		[ProtoMember(3, IsRequired = true)]
		[DataMember(Name="input")]
		public ConditionInputType Input { get; set; }

		[ProtoMember(4, IsRequired = true)]
		[DataMember(Name="evaluation")]
		public EvaluationType Evaluation { get; set; }

		/// <summary>
		/// Tests one request value against this condition, with ordinal comparison that ignores
		/// case only for URL inputs. For example, Value "admin" with Input URL and CONTAINS matches
		/// "/Admin/panel" because OrdinalIgnoreCase finds it at index 1, while the same condition
		/// on any other input type would not match.
		/// </summary>
		public bool Evaluate(string value)
		{
			StringComparison comparison = Input == ConditionInputType.URL ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

			switch (Evaluation)
			{
				case EvaluationType.CONTAINS:
					return value.IndexOf(this.Value, comparison) >= 0; 

				case EvaluationType.DOESNT_CONTAIN:
					return value.IndexOf(this.Value, comparison) == -1;

				case EvaluationType.EQUALS:
					// string.Compare returns 0 only when the whole strings are equal under the
					// chosen comparison, so EQUALS is a full-value match rather than a prefix
					// match.
					return string.Compare(this.Value, value, comparison) == 0;

				case EvaluationType.DOESNT_EQUALS:
					return string.Compare(this.Value, value, comparison) != 0;

				case EvaluationType.MATCHES:
					// The regex is built once, from Value and Input as they are at this first
					// call, and reused for every later evaluation.
					if (compareRegex == null)
						SetRegex();

					return compareRegex.IsMatch(value);

				case EvaluationType.DOESNT_MATCH:
					if (compareRegex == null)
						SetRegex();

					return !compareRegex.IsMatch(value);
			}
			// An Evaluation value outside the six handled cases never matches.
			return false;
		}

		private void SetRegex()
		{
			// Compiled trades a slower first build for faster repeated matching, Singleline lets
			// '.' also match newlines, and URL inputs add IgnoreCase to agree with the
			// OrdinalIgnoreCase used by the string cases.
			var options = System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline;
			if (Input == ConditionInputType.URL)
				options |= System.Text.RegularExpressions.RegexOptions.IgnoreCase;
			compareRegex = new System.Text.RegularExpressions.Regex(Value, options);
		}

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (VirtualPatchCondition)obj;
			// Compares the four serialized fields only; the cached regex plays no part.
			return Name == that.Name && Value == that.Value && Input == that.Input && Evaluation == that.Evaluation;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}


	[ProtoContract]
	[DataContract]
	public class ProtectionRule
	{
		[ProtoMember(1)]
		[DataMember(Name="id")]
		public string Id { get; set; }

		[ProtoMember(2)]
		[DataMember(Name="name")]
		public string Name { get; set; }

		[ProtoMember(3, IsRequired = true)]
		[DataMember(Name="mode")]
		public ProtectionMode Mode { get; set; }

		[ProtoMember(4)]
		[DataMember(Name="blockAtEntry")]
		public bool BlockAtEntry { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (ProtectionRule)obj;
			return Name == that.Name && Mode == that.Mode && BlockAtEntry == that.BlockAtEntry && Id == that.Id;
		}

		public override int GetHashCode()
		{
			// unchecked lets the multiply-and-xor wrap on overflow instead of throwing; the four
			// fields are the same ones Equals compares, so equal rules hash alike. A null Id or
			// Name contributes 0: with both null, a Mode hashing to 2 and BlockAtEntry true (hash
			// 1), the steps give 0, 0, 2, then 2*397 ^ 1 = 795.
			unchecked
			{
				var hash = Id != null ? Id.GetHashCode() : 0;
				hash = (hash * 397) ^ (Name != null ? Name.GetHashCode() : 0);
				hash = (hash * 397) ^ Mode.GetHashCode();
				hash = (hash * 397) ^ BlockAtEntry.GetHashCode();
				return hash;
			}
		}
	}

	/// <summary>
	/// ProtoInclude 12 tells protobuf-net to write an InputExclusion held as a UrlExclusion as a
	/// nested subtype under tag 12, which must stay distinct from UrlExclusion's own member tags 5
	/// and 6.
	/// </summary>
	[ProtoContract]
	[ProtoInclude(12,typeof(InputExclusion))]
	[DataContract]
	public class UrlExclusion : RuleExclusion
	{
		[ProtoMember(5)]
		[DataMember(Name="urls")]
		public List<string> Urls { get; set; }

		[ProtoMember(6, IsRequired = true)]
		[DataMember(Name="matchStrategy")]
		public UrlMatchingStrategy MatchStrategy { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (UrlExclusion)obj;

			// The type check above already guarantees the same runtime type, so base.Equals passes
			// it and compares the inherited RuleExclusion fields before the URL list and strategy
			// are checked.
			return base.Equals(obj) && CollectionUtil.IsSameList(Urls, that.Urls) && MatchStrategy == that.MatchStrategy;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	[ProtoContract]
	[DataContract]
	public class InputExclusion : UrlExclusion
	{
		[ProtoMember(7)]
		[DataMember(Name="inputName")]
		public string InputName { get; set; }

		[ProtoMember(8)]
		[DataMember(Name="inputType")] 
		public ExclusionInputType InputType { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (InputExclusion)obj;
			// base.Equals runs UrlExclusion's comparison, which itself chains to RuleExclusion, so
			// all inherited fields must match as well.
			return base.Equals(obj) && InputName == that.InputName && InputType == that.InputType;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	[ProtoContract]
	[DataContract]
	public class CodeExclusion : RuleExclusion
	{
		[ProtoMember(5)]
		[DataMember(Name="blacklist")]
		public IList<string> Blacklist { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			if (obj == this)
			{
				return true;
			}

			var that = (CodeExclusion)obj;
			// Inherited RuleExclusion fields are compared first, then the Blacklist entries.
			return base.Equals(obj) && CollectionUtil.IsSameList(Blacklist, that.Blacklist);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	/// <summary>
	/// Base class for Code and Url 
	/// </summary>

	[ProtoContract]
	[ProtoInclude(10,typeof(UrlExclusion))]
	[ProtoInclude(11,typeof(CodeExclusion))]
	[DataContract]
	public class RuleExclusion
	{
		[ProtoMember(1)]
		[DataMember(Name="name")]
		public string Name { get; set; }

		[ProtoMember(2)]
		[DataMember(Name="modes")]
		public IList<string> Modes { get; set; }

		[ProtoMember(3)]
		[DataMember(Name="rules")]
		public IList<string> Rules { get; set; }

		[ProtoMember(4)]
		[DataMember(Name="assessmentRules")]
		public IList<string> AssessmentRules { get; set; }

		public override bool Equals(object obj)
		{
			// Requiring identical runtime types keeps a RuleExclusion from equaling a
			// UrlExclusion, CodeExclusion or InputExclusion that shares its inherited fields.
			if (obj == null || GetType() != obj.GetType())
			{
				return false;

			}
			if (obj == this)
			{
				return true;
			}

			var that = (RuleExclusion)obj;
			return Name == that.Name && CollectionUtil.IsSameList(Modes, that.Modes) && CollectionUtil.IsSameList(Rules, that.Rules) && CollectionUtil.IsSameList(AssessmentRules, that.AssessmentRules);
		}

		public override int GetHashCode()
		{
			// Hashes Name alone, which Equals also compares, so equal exclusions share a hash; a
			// null Name hashes to 0, and the subclasses reach this through base.GetHashCode.
			return Name != null ? Name.GetHashCode() : 0;
		}
	}
}
