namespace DalteNo.Policy.Dataflow
{
    /// <summary>
    /// Enumeration of tagging commands.
    /// </summary>
    public enum TagCommand
    {
        /// <summary> Undefined tag </summary>
        NONE = 0,

        /// <summary>
        /// Use the incoming tag value(s) twice.
        /// </summary>
        KEEP = 1,

        /// <summary>
        /// Taint object/return with first argument, or taint return value.
        /// </summary>
        APPEND = 2,

        /// <summary>
        /// Taint object/return with the subset of the first argument value that matches
        /// the second argument (index or length).  With no size, defaults to the rest of the first argument.
        /// </summary>
        APPEND_SUBSET = 3,

        /// <summary>
        /// Reset the tag attribute(s) to the initial (untainted) state.
        ///
        /// Example use case: initializing the tag fields of a hash table.
        /// </summary>
        CLEAR = 4,

        /// <summary>
        /// Returns the concatenation of all arguments.
        ///
        /// If the last argument is an array argument, it will be
        /// treated as multiple single argument, one argument per
        /// value in the array.
        /// </summary>
        CONCAT = 5,

        /// <summary>
        /// Copy the tag value(s) of the first arguments to second argument tag value(s).
        /// </summary>
        COPY_TO = 6,

        /// <summary>
        /// Inserts a (tainted) string1 into a (possibly) dstTagted string2.
        /// </summary>
        INSERT = 7,

        /// <summary>
        /// String arguments with an index argument in the middle.
        /// Copies taint from the 1st string the specified number of times to the 3rd string.
        /// </summary>
        INSERT_REPEAT = 8,

        /// <summary>
        /// String arguments with an index argument in the middle.
        /// Copies taint from the subset of the 1st string to the second one.
        /// Can operate on the object tag.
        /// </summary>
        INSERT_SUBSET = 9,

        /// <summary>
        /// Joins a collection of (tainted) strings with a string delimiter.
        /// </summary>
        JOIN = 10,

        /// <summary>
        /// Compact version/specialization of JOIN. This copies the tag for
        /// args[0] to the return and produces a new joined string using the comma ','
        /// delimiter.
        ///
        /// Can operate on the object tag.
        /// </summary>
        JOIN_COMMA = 11,

        /// <summary>
        /// Compact version/specialization of JOIN. This copies the tags for
        /// any arg objects in args[#] to the return and produces a new joined string
        /// using the path sep '/' delimiter.
        /// </summary>
        JOIN_PATH = 12,

        /// <summary>
        /// String array argument with a string delimiter.
        /// </summary>
        JOIN_SUBARRAY = 13,

        /// <summary>
        /// Return the tag of the canonical path of the first argument. This requires
        /// that the arg def specify a path position and there exists a second argument
        /// that names a virtual path (as identified by the map).
        /// </summary>
        /// <example>
        ///  POL_RULE=FILE_PATH_METHOD_JAVA|
        ///  METHOD=sun.net.www.protocol.file.FileURLConnection:connect|
        ///  OP=MAP_PATH|SRCA=0,0,0:TGT=RET,*,* Maps java.io.File directionals
        /// </example>
        MAP_PATH = 14,

        /// <summary>
        /// First argument and/or return value offset by the second argument (index or length).
        /// If the second argument size is a length then the offset is the last characters of the first argument.
        /// </summary>
        OFFSET = 15,

        /// <summary>
        /// Taint the result when the first argument (e.g. string) is padded to fill out
        /// the second argument (length).  This is currently only implemented in the methods
        /// that trim padding from the right.
        /// </summary>
        PAD_LEFT = 16,

        /// <summary>
        /// Deletes the first argument from the return or the second argument indicating
        /// where to remove and the third indicating how much.
        /// </summary>
        REMOVE = 17,

        /// <summary>
        /// Replaces the first argument (char) with the second argument (char).
        /// </summary>
        REPLACE_CHAR = 18,

        /// <summary>
        /// Replaces the first argument (string) with the second argument (string).
        /// </summary>
        REPLACE_STRING = 19,

        /// <summary>Replaces the first argument (char) with the second argument (char).</summary>
        REPLACE_CHAR_SB = 20,

        /// <summary>Replaces the first argument (string) with the second argument (string).</summary>
        REPLACE_STRING_SB = 21,

        /// <summary>
        /// Index 0-1.
        /// </summary>
        SUBSET_01 = 22,

        /// <summary>
        /// Index 1-2.
        /// </summary>
        SUBSET_12 = 23,

        /// <summary>
        /// Index 0:0.
        /// </summary>
        SUBSET_ZERO = 24,

        /// <summary>
        /// Nearly identical to operation {@code #New#}. {@code #Add#}
        /// also works by modifies the return. This generally indicates
        /// that the source language has strings that act like
        /// StringBuilder in that they are mutable. This allows
        /// differentiation between concatenations that yield new
        /// values and concatenations that modify an existing value. For
        /// example C# strings are immutable and yield new values
        /// whereas Java strings act like StringBuilder in that, at the
        /// below IR level, you can access the JVM internals of a String
        /// instance to directly manipulate the runtime character
        /// storage.
        /// </summary>
        EXPAND = 25,

        /// <summary>
        /// Every member has an explicit number because policy refers to these commands by value.
        /// Renumbering a member, or reusing a retired number, would make policy mean a different
        /// command. A new command should take the next unused number, here 32. The REPLACE_*_SB
        /// pair repeats the descriptions of REPLACE_CHAR and REPLACE_STRING, yet they are distinct
        /// commands with distinct numbers, so they must stay separate. The gap at SOURCE = 28
        /// follows the collection and split commands, and the numbering must still be kept as is.
        /// Code that reads an unknown number gets a value with no named member, so that case should
        /// be handled rather than assumed away. NONE = 0 is also the value of a default-initialized
        /// TagCommand, so a missing setting reads as NONE.
        /// </summary>
        EXPAND_SUBSET = 26,

        /// <summary>
        /// Foreach elem in split(arg) return elem
        /// </summary>
        STRING_SPLIT = 27,

        /// <summary>
        /// Taint the return with source rules.
        /// </summary>
        SOURCE = 28,

        /// <summary>
        /// When StringBuilder::setLength = 0 some platforms (java) will still
        /// taint the StringBuilder contents because the string is identity reused.
        /// So on java we send a rule to clear the tags of the contents. 
        ///  This overrides the default stringbuilder reuse when setLength(0).
        /// </summary>
        SB_SET_LENGTH = 29,

        /// <summary>
        /// For those libraries whose sanitizers/validators clear taints from strings
        /// </summary>
        CONTROL_SANITIZER = 30,
        /// <summary>
        /// Paired with CONTROL_SANITIZER. Both clear taint for library security controls, and they
        /// mirror the VALIDATOR and SANITIZER members of PotentialSecurityControlType. That enum
        /// numbers them 0 and 1, while here they are 31 and 30, so converting between the two must
        /// map by name, not by number. A plain cast between the enums would swap their meaning or
        /// produce values that do not exist.
        /// </summary>
        CONTROL_VALIDATOR = 31
    }
}
