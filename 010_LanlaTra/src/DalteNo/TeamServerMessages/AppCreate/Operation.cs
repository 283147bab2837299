/*
 * Operation kinds: NOOP is 0 and DISABLE is 1, by position.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public enum Operation
    {
        NOOP,
        DISABLE
    }
}
