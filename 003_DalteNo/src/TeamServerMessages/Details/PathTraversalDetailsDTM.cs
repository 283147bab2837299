/*
 * Record carrying a path, serialized as "path", and an optional UserInputDTM that both serializers
 * skip. Because it is a record, two instances are equal when Path matches and the Input values
 * compare equal.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract()]
    public record PathTraversalDetailsDTM
    {
        public PathTraversalDetailsDTM() { }

        public PathTraversalDetailsDTM(string path, UserInputDTM input = null)
        {
            Path = path;
            Input = input;
        }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [XmlIgnore()]
        [IgnoreDataMember()]
        public UserInputDTM Input { get; set; }
    }
}
