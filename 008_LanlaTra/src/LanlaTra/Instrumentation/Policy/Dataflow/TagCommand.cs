/*
 * Command names in upper case, with NONE first so it is the default value. Related commands come
 * in families that share a prefix, such as APPEND, INSERT, JOIN, REPLACE, SUBSET and EXPAND.
 */
namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    /// <summary>
    /// A string command that can transform a taint (list of taintIndex integers)
    /// </summary>
    public enum TagCommand
    {
        NONE,
        KEEP,
        APPEND,
        APPEND_SUBSET,
        APPEND_METADATA,
        CLEAR,
        CONCAT,
        COPY_TO,
        INSERT,
        INSERT_REPEAT,
        INSERT_SUBSET,
        JOIN,
        JOIN_COMMA,
        JOIN_PATH,
        JOIN_SUBARRAY,
        MAP_PATH,
        OFFSET,
        PAD_LEFT,
        REMOVE,
        REPLACE_CHAR,
        REPLACE_STRING,
        REPLACE_CHAR_SB,
        REPLACE_STRING_SB,
        SUBSET_01,
        SUBSET_01_METADATA,
        SUBSET_12,
        SUBSET_12_CUSTOM,
        SUBSET_ZERO,
        SUBSET_ONE,
        EXPAND,
        EXPAND_SUBSET,
        EXPAND_PAST_INDEX,
        EXPAND_CONDITIONALLY,
        STRING_SPLIT,
        SOURCE,
        SB_SET_LENGTH,
        /// <summary>
        /// Control commands come as a sanitizer and validator pair.
        /// </summary>
        CONTROL_SANITIZER,
        CONTROL_VALIDATOR,
        RANGE_SUBSET,
        INDEX,
        BUILD_ABSOLUTE
    }
}
