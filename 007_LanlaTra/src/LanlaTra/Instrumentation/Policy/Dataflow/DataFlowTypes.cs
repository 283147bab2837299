/*
 * Enumerations for dataflow policy rules: control kinds, legacy operation kinds, how patterns
 * combine, and tag commands.
 */
namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    /// <summary>
    /// Sanitizer is 0 and so is default(ControlType).
    /// </summary>
    public enum ControlType
    {
        Sanitizer,
        Validator
    }

    /// <summary>
    /// Should ONLY be used by legacy methods such as createActionFromRuleLegacy
    /// </summary>
    public enum OperationType
    {
        /// <summary>
        /// None is 0, the value of an unset OperationType.
        /// </summary>
        None,
        CollectionIndex,
        StringBuilding,
        // Set-up calls (AssessEvent adds no "operation" property for them).
        SETUP
    }

    /// <summary>
    /// AndConnector is 0, so an unset PatternConnector means AND.
    /// </summary>
    public enum PatternConnector
    {
        AndConnector,
        OrConnector
    }

    /// <summary>
    /// Values are numbered implicitly from 0 in declaration order, so inserting or reordering
    /// members shifts every later number; NONE is 0 and thus default(TagCommand).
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
        CONTROL_SANITIZER,
        CONTROL_VALIDATOR,
        RANGE_SUBSET,
        INDEX,
        BUILD_ABSOLUTE
    }
}
