using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity
{
	/// <summary>
	/// Data model to send the User Input we have found within a request to TeamServer
	/// </summary>
    [DataContract]
	public record UserInputDTM
	{
        /// <summary>
        /// The class-level summary mentions TeamServer; the DataMember names below are the wire
        /// keys, so renaming a property is safe but changing a Name string changes the message
        /// format.
        /// </summary>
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
		/// <summary>
		/// Stamped in UTC when the object is constructed, not when it is sent. Deserialized
		/// instances do not get this default.
		/// </summary>
		[DataMember(Name = "time")]
		public DateTime Time { get; set; } = DateTime.UtcNow;

		//returns the name or value based off of the type
        public string GetVector() => Type switch
        {
            UserInputType.PARAMETER_NAME or UserInputType.MULTIPART_NAME or UserInputType.COOKIE_NAME
                or UserInputType.HEADER_NAME => Name,
            _ => Value
        };
    }

    /// <summary>
    /// A virtual patch activity
    /// </summary>
    [DataContract]
    public class VirtualPatchActivity
    {
        /// <summary>
        /// A count, kept separate from Samples, so it need not equal the number of samples sent.
        /// </summary>
        [DataMember(Name = "blocked")]
        public int NumBlocked { get; set; }
        [DataMember(Name = "samples")]
        public List<ProtectRuleSampleDTM> Samples { get; set; }
    }
}
