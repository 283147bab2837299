/*
 * Tag commands from NONE through the sanitizer and validator controls. Only NONE has an explicit
 * value (0), so each later member's number is its position, and inserting or reordering members
 * shifts every value after it.
 */
namespace DalteNo.Policy.Dataflow
{
    public enum TagCommand
    {
        NONE = 0,
        KEEP,
        APPEND,
        APPEND_SUBSET,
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
        SUBSET_12,
        SUBSET_ZERO,
        EXPAND,
        EXPAND_SUBSET,
        STRING_SPLIT,
        SOURCE,
        SB_SET_LENGTH,
        CONTROL_SANITIZER,
        CONTROL_VALIDATOR
    }
}
