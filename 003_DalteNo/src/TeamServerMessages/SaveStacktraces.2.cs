/*
 * Data-contract choice of how many stack traces to save: all, some or none.
 */
namespace DalteNo.TeamServerMessages
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum SaveStacktraces
    {
        ALL,

        SOME,

        NONE
    }
}
