using System.Collections.Generic;
using System.Runtime.Serialization;
using System;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public record UserInputDTM
    {
        /// <summary>
        /// The three flags serialize as separate booleans; nothing here keeps them consistent with
        /// each other.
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

        /// <summary>
        /// Defaults to NORMAL, so a sender that never sets the document type still reports plain
        /// input rather than a structured document.
        /// </summary>
        [DataMember(Name = "documentType")]
        public UserInputDocumentType DocumentType { get; set; } = UserInputDocumentType.NORMAL;

        [DataMember(Name = "documentPath")]
        public string DocumentPath { get; set; }

        /// <summary>
        /// Stamped with UTC at construction, not at send time, so it records when the input object
        /// was built.
        /// </summary>
        [DataMember(Name = "time")]
        public DateTime Time { get; set; } = DateTime.UtcNow;

        ///<Summary>
        /// Returns proper part of the user input ( name or value ).
        /// Determines
        /// what action is taking place based on UserInput.TYPE parameter
        /// and returns approximately "SQL injection" part of the URL.
        /// <br></br>
        /// For example if we are talking about next URL:
        /// <br></br>
        /// http://localhost/webgoat/attack/sql22:account_number=101';tt=1
        /// what function will return for a parameter name input is account_number.
        ///</Summary>
        public string GetVector()
        {
            // Name-type inputs return the name, because that is the part carrying the attack;
            // every other type, including unknown future ones, falls through to the value.
            switch (Type)
            {
                case UserInputType.PARAMETER_NAME:
                case UserInputType.MULTIPART_FIELD_NAME:
                case UserInputType.MULTIPART_NAME:
                case UserInputType.COOKIE_NAME:
                    return Name;
                default:
                    return Value;
            }
        }

    }
}
