namespace DalteNo.TeamServerMessages
{
    using global::ProtoBuf;

    /// <summary>
    /// The ordinal is the protobuf value and the member name is the DataContract value, so neither
    /// a reorder nor a rename is free.
    /// </summary>
    [ProtoContract]
    [System.Runtime.Serialization.DataContract]
    public enum ConditionInputType
    {
        /// <summary>
        /// The User-Agent used for a request.
        /// </summary>
        USERAGENT,

        /// <summary>
        /// The Referer used for a request.
        /// </summary>
        REFERER,

        /// <summary>
        /// The URL for a request.
        /// </summary>
        URL,

        /// <summary>
        /// A parameter from a request.
        /// </summary>
        PARAMETER,

        /// <summary>
        /// A header from a request.
        /// </summary>
        HEADER,

        /// <summary>
        /// Code evaluated during instrumentation.
        /// </summary>
        CODE
    }

    /// <summary>
    /// The members come in positive and negated pairs: MATCHES and DOESNT_MATCH, CONTAINS and
    /// DOESNT_CONTAIN, EQUALS and DOESNT_EQUALS. The names are wire values, so keep DOESNT_EQUALS
    /// spelled as it is.
    /// </summary>
    [ProtoContract]
    [System.Runtime.Serialization.DataContract]
    public enum EvaluationType
    {
        /// <summary>
        /// The provided value matches a high level regular expression, e.g. /foo.*bar/ matching 'foobar'.
        /// </summary>
        MATCHES,

        /// <summary>
        /// The provided value does not match a high level regular expression, e.g. not /foo.*bar/ not matching 'fooMISSbar'.
        /// </summary>
        DOESNT_MATCH,

        /// <summary>
        /// The provided value contains this sustring, e.g. 'foo' contains 'fo'.
        /// </summary>
        CONTAINS,

        /// <summary>
        /// The provided value does not contain this substring, e.g. 'foo' does not contain 'BAR'.
        /// </summary>
        DOESNT_CONTAIN,

        /// <summary>
        /// The provided value equals this string, e.g. 'foo' equals 'foo'.
        /// </summary>
        EQUALS,

        /// <summary>
        /// The provided value does not equal this string, e.g. 'foo' does not equal 'BAR'.
        /// </summary>
        DOESNT_EQUALS
    }
}
