using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Finding;

namespace DalteNo.TeamServerMessages.Finding.Event
{
	/// <summary>
	/// This class is used in an event to represent the stack trace of the finding.
	/// </summary>
	[DataContract]
	public class StackDTM
	{
		/// <summary>
		/// A uniquely identifying string for the method
		/// </summary>
		[DataMember(Name = "signature")]
		public string Signature { get; set; }

		/// <summary>
		/// The central method of the stack element
		/// </summary>
		[DataMember(Name = "method")]
		public string Method { get; set; }

		/// <summary>
		/// The source file associated with the stack element
		/// </summary>
		[DataMember(Name = "file")]
		public string File { get; set; }

		/// <summary>
		/// The specific line in the stack element where the event occurred
		/// </summary>
		[DataMember(Name = "lineNumber")]
		public int? LineNumber { get; set; }

		/// <summary>
		/// The type of stack element
		/// </summary>
		[DataMember(Name = "type")]
		public string Type { get; set; }

		/// <summary>
		/// The evaluation of the method
		/// </summary>
		[DataMember(Name = "eval")]
		public string Eval { get; set; }
	}
}
