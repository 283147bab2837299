/*
 * Holds a command string with start and end indexes into it, each serialized under a data-contract
 * key. It also holds a user-input object that stays out of the serialized form.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class CmdInjectionDetailsDTM
    {
        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "startIndex")]
        public int StartIndex { get; set; }

        [DataMember(Name = "endIndex")]
        public int EndIndex { get; set; }

        /// <summary>
        /// Excluded from both data-contract and XmlSerializer output, so Input exists only in
        /// memory for code holding this object and never reaches the wire.
        /// </summary>
        [IgnoreDataMember]
        [XmlIgnore]
        public UserInputDTM Input { get; set; }
    }
}
