/*
 * URL matching strategy: ALL is 0 and ONLY is 1, by position.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public enum UrlMatchingStrategy
    {
        ALL,
        ONLY
    }
}
