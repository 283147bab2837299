/*
 * Which part of a request a condition reads, numbered 0 to 5 and marked as a data contract.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public enum ConditionInputType
    {
        USERAGENT = 0,
        REFERER = 1,
        URL = 2,
        PARAMETER = 3,
        HEADER = 4,
        CODE = 5
    }
}
