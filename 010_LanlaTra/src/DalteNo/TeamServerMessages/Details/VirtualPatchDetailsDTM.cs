/*
 * Data contract holding one virtual patch identifier as an unchecked string under the key "uuid".
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    [DataContract]
    public class VirtualPatchDetailsDTM
    {
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }
    }
}
