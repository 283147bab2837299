using System.Collections.Generic;
using FlatSharp.Attributes;

namespace AgentLibFlatbuffersGroupedBatch
{
    /// <summary>
    /// Item indices are wire field ids shared with the analysis library; append new ones and never
    /// renumber or reuse them.
    /// </summary>
    [FlatBufferTable]
    public class GroupedInputs
    {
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
