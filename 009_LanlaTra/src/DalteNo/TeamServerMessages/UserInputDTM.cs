/*
 * Records one piece of user input seen by a rule, with its type, name, value, place in a document,
 * time seen and flags; GetVector picks the name or the value according to the input type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Information about user input (type, name, value) and whether such was
    /// confirmed effective
    /// </summary>
    [DataContract]
    public class UserInputDTM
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

        /// <summary>
        /// Defaults to NORMAL when not set, just as Time below defaults to the UTC time at
        /// creation.
        /// </summary>
        [DataMember(Name = "documentType")]
        public UserInputDocumentType DocumentType { get; set; } = UserInputDocumentType.NORMAL;

        [DataMember(Name = "documentPath")]
        public string DocumentPath { get; set; }

        [DataMember(Name = "time")]
        public DateTime Time { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Name for parameter or cookie, value for header or http body
        /// </summary>
        public string GetVector()
        {
            switch (Type)
            {
                // For cookie name, cookie value, parameter name and header name the vector is
                // Name, COOKIE_VALUE included; header value, parameter value and any other type
                // fall through to return Value.
                case UserInputType.COOKIE_NAME:
                case UserInputType.COOKIE_VALUE:
                case UserInputType.PARAMETER_NAME:
                case UserInputType.HEADER_NAME:
                    return Name;
                case UserInputType.HEADER_VALUE:
                case UserInputType.PARAMETER_VALUE:
                default:
                    break;
            }

            return Value;
        }
    }
}
