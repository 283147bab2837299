/*
 * Data contract for a command string with start and end indices. Input is excluded from both XML
 * and data-contract serialization, so it only exists in memory.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract()]
    public class CmdInjectionDetailsDTM
    {
        public CmdInjectionDetailsDTM() { }

        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "startIndex")]
        public int StartIndex { get; set; }

        [DataMember(Name = "endIndex")]
        public int EndIndex { get; set; }

        [XmlIgnore()]
        [IgnoreDataMember()]
        public UserInputDTM Input { get; set; }
    }
}
