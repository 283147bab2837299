/*
 * How a value is compared; numbers follow listed order from 0, so the order must not change.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public enum EvaluationType
    {
        MATCHES,
        DOESNT_MATCH,
        CONTAINS,
        DOESNT_CONTAIN,
        EQUALS,
        DOESNT_EQUALS
    }
}
