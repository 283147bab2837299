namespace DalteNo.Policy
{
    /// <summary>
    /// Enumeration used to dispatch to the right function based on the rule's command string
    /// </summary>
    public enum TagCommand
    {
        /// <summary>
        /// Members after NONE are numbered by position. Inserting or reordering members changes
        /// every later value, and any stored or compared number then shifts.
        /// </summary>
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
        JOIN_SUBARRAY,
        MAP_PATH,
        PAD_LEFT,
        REMOVE,
        REPLACE_CHAR,
        REPLACE_STRING,
        REPLACE_CHAR_SB,
        REPLACE_STRING_SB,
        SUBSET_01,
        SUBSET_12,
        SUBSET_34,
        SUBSET_12_UTF32,
        SUBSET_12_UTF16,
        SUBSET_ZERO,
        EXPAND,
        OFFSET,
        STRING_SPLIT,
        SOURCE,
        SB_SET_LENGTH,
        CONTROL_SANITIZER,
        CONTROL_VALIDATOR,
    }
}
