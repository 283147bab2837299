/*
 * Lists the URL, input, code and queue exclusions the server sends, and treats two instances as
 * equal when CollectionUtil.IsSameList accepts every one of the four lists.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
	[DataContract]
	public class AppExclusionSettings
	{
		[DataMember( Name = "urlExceptions" ) ]
		public IList<UrlExclusion> UrlExclusions { get; set; }

		[DataMember( Name = "inputExceptions" ) ]
		public IList<InputExclusion> InputExclusions { get; set; }

		[DataMember( Name = "codeExceptions" ) ]
		public IList<CodeExclusion> CodeExclusions { get; set; }

		[DataMember(Name = "queueExclusions")]
		public IList<QueueExclusion> QueueExclusions { get; set; }

		#region Overrides
		public override bool Equals( object obj )
		{
			// The exact type check means a subclass instance is never equal to an
			// AppExclusionSettings; the four list comparisons run in order and stop at the first
			// mismatch through short-circuit evaluation.
			return obj is AppExclusionSettings s &&
				GetType() == obj.GetType() &&
				CollectionUtil.IsSameList( UrlExclusions, s.UrlExclusions ) &&
				CollectionUtil.IsSameList( InputExclusions, s.InputExclusions ) &&
				CollectionUtil.IsSameList( CodeExclusions, s.CodeExclusions ) &&
				CollectionUtil.IsSameList( QueueExclusions, s.QueueExclusions );
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		#endregion Overrides
	}
}
