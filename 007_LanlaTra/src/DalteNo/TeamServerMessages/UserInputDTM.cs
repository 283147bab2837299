/*
 * Describes one piece of user input as a serializable record holding its name, value, input type,
 * document location and three boolean flags. The document type defaults to NORMAL, and the time
 * defaults to the current UTC time at creation.
 */
namespace DalteNo.TeamServerMessages
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	[DataContract]
	public record UserInputDTM
	{
		[DataMember(Name = "confirmedAttack")]
		public bool ConfirmedAttack { get; set; }

		[DataMember(Name = "effective")]
		public bool Effective { get; set; }

		[DataMember(Name = "applicable")]
		public bool Applicable { get; set; }

		[DataMember(Name = "filters")]
		public List<string> Filters { get; set; }

		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "value")]
		public string Value { get; set; }

		[DataMember(Name = "type")]
		public UserInputType Type { get; set; }

		[DataMember(Name = "documentType")]
		public UserInputDocumentType DocumentType { get; set; } = UserInputDocumentType.NORMAL;

		[DataMember(Name = "documentPath")]
		public string DocumentPath { get; set; }

		[DataMember(Name = "time")]
		public DateTime Time { get; set; } = DateTime.UtcNow;

		public string GetVector()
		{
			// For the parameter, header, cookie and multipart name types, the input itself is the
			// name, so these return Name. Every other type, including any that are not listed,
			// returns Value.
			return this.Type switch
			{
				UserInputType.PARAMETER_NAME => this.Name,
				UserInputType.HEADER_NAME => this.Name,
				UserInputType.COOKIE_NAME => this.Name,
				UserInputType.MULTIPART_NAME => this.Name,
				_ => this.Value,
			};
		}
	}
}
