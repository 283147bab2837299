/*
 * Data contract for a reaction entry: a message, a log level and an operation, with no behavior.
 */
using System.Runtime.Serialization;

using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.TeamServerMessages.AppCreate
{
    [DataContract]
    public class Reaction
    {
        [DataMember(Name = "message")] public string Message { get; set; }

        [DataMember(Name = "level")] public TeamServerLogLevel Level { get; set; }

        [DataMember(Name = "operation")] public Operation Operation { get; set; }
    }
}
