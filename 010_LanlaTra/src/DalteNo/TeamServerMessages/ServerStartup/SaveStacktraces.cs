/*
 * How many stack traces to save: ALL 0, SOME 1, NONE 2, by position.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public enum SaveStacktraces
    {
        ALL,
        SOME,
        NONE
    }
}
