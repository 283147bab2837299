/*
 * FlatSharp table holding two 64-bit values, a list of Inputs groups and a timing flag; the copy
 * constructor assigns the scalars directly and routes only the group list through a generated
 * helper.
 */
using System.Collections.Generic;
using FlatSharp.Attributes;

namespace AgentLibFlatbuffersGroupedBatch
{
    [FlatBufferTable]
    public partial class GroupedInputs
    {
        public GroupedInputs()
        {
        }

        /// <summary>
        /// Copies each field of source; the groups go through the clone helpers.
        /// </summary>
        public GroupedInputs(GroupedInputs source)
        {
            rules = source.rules;
            eval_options = source.eval_options;
            // The other three fields are value types, so plain assignment copies them; only the
            // list needs the helper.
            input_groups = global::FlatSharp.Compiler.Generated.CloneHelpers_a3248d17c3ef4af0a6fefea198b5c5b4.Clone(source.input_groups);
            timing = source.timing;
        }

        /// <summary>
        /// Item indices fix each field's slot in the serialized table, so renumbering breaks
        /// reading existing buffers.
        /// </summary>
        [FlatBufferItem(0)]
        public virtual ulong rules { get; set; }

        [FlatBufferItem(1)]
        public virtual ulong eval_options { get; set; }

        [FlatBufferItem(2)]
        public virtual IList<Inputs> input_groups { get; set; }

        [FlatBufferItem(3)]
        public virtual bool timing { get; set; }
    }
}
