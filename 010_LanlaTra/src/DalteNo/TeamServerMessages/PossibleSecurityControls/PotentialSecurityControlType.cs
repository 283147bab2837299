/*
 * Security control kinds: VALIDATOR 0 and SANITIZER 1, by listed order.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.PossibleSecurityControls
{
    [DataContract]
    public enum PotentialSecurityControlType
    {
        VALIDATOR,
        SANITIZER
    }
}
