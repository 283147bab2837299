using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// An EvaluationType describes how a string should be evaluated for a match against a pattern.
    /// </summary>
    [ProtoContract]
    [DataContract]
    public enum EvaluationType
    {
        /// <summary>
        /// Use a regular expression to match against the string.
        /// </summary>
        MATCHES = 0,

        /// <summary>
        /// use a regular expression to match against the string
        /// </summary>
        DOESNT_MATCH = 1,

        /// <summary>
        /// test whether the string contains the provided patter
        /// </summary>
        CONTAINS = 2,

        /// <summary>
        /// test whether the string contains the provided patter
        /// </summary>
        DOESNT_CONTAIN = 3,
        /// <summary>
        /// Checks to see if the input is the same as the pattern with optional comparison
        /// </summary>
        EQUALS = 4,
        /// <summary>
        /// Checks to see if the input is not the same as the pattern with optional comparison
        /// </summary>
        DOESNT_EQUALS = 5
    }

    /// <summary>
    /// ConditionInputType describes what part of the current request to evaluate
    /// </summary>
    [ProtoContract]
    [DataContract]
    public enum ConditionInputType
    {
        /// <summary>
        /// Test the request useragent header
        /// </summary>
        USERAGENT = 0,

        /// <summary>
        /// Test the request referer header
        /// </summary>
        REFERER = 1,

        /// <summary>
        /// Test the request url
        /// </summary>
        URL = 2,

        /// <summary>
        /// Test a request parameter
        /// </summary>
        PARAMETER = 3,

        /// <summary>
        /// Test a request header
        /// </summary>
        HEADER = 4,

        /// <summary>
        /// Test the cookie
        /// </summary>
        CODE = 5
    }
}
