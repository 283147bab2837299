/*
 * Serializes only the path, under the "path" key; the attached input object is skipped by both
 * data-contract and XmlSerializer output.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
	[DataContract]
	public class PathTraversalDetailsDTM
	{
		[DataMember(Name = "path")]
		public string Path { get; set; }

        [IgnoreDataMember]
        [XmlIgnore]
        public UserInputDTM Input { get; set; }
    }
}
