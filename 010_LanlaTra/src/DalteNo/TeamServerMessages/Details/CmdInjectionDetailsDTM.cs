/*
 * Describes a command with start and end indexes for serialization; the constructor sets only
 * Command, so both indexes stay zero until assigned.
 */
using System.Xml.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
	[DataContract]
	public record CmdInjectionDetailsDTM
	{

		public CmdInjectionDetailsDTM(string command) {
			Command = command;
		}
		[DataMember(Name = "command")]
		public string Command {get; set; }

		[DataMember(Name = "startIndex")]
		public int StartIndex {get; set; }

		[DataMember(Name = "endIndex")]
		public int EndIndex {get; set; }

		/// <summary>
		/// Skipped by both XML and data-contract serialization, so those serializers never write
		/// it.
		/// </summary>
		[XmlIgnore]
		[IgnoreDataMember]
		public UserInputDTM Input {get; set; }
	}
}
