/*
 * Request parts an exclusion can cover, numbered 0 to 4 explicitly.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public enum ExclusionInputType
    {
        COOKIE = 0,
        PARAMETER = 1,
        HEADER = 2,
        BODY = 3,
        QUERYSTRING = 4
    }
}
