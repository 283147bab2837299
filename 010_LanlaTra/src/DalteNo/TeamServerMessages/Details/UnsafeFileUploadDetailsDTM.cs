/*
 * Serializable data contract pairing one user input with a list of uploaded file names, each
 * written under the key named in its DataMember attribute.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using DalteNo.TeamServerMessages.ApplicationActivity;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class UnsafeFileUploadDetailsDTM
    {
        [DataMember(Name = "input")]
        public UserInputDTM Input { get; set; }

        [DataMember(Name = "filenames")]
        public List<string> Filenames { get; set; }
    }
}
