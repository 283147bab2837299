/*
 * Protection modes numbered 0 to 3, rising from off through monitoring and blocking to blocking at
 * the perimeter.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public enum ProtectionMode
    {
        OFF = 0, // this is the not-analyzable state
        MONITORING = 1,
        BLOCKING = 2,
        BLOCK_AT_PERIMETER = 3
    }
}
