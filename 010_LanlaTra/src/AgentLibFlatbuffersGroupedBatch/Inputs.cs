/*
 * FlatSharp table pairing a 64-bit type value with a list of strings.
 */
using System.Collections.Generic;
using FlatSharp.Attributes;

namespace AgentLibFlatbuffersGroupedBatch
{
    [FlatBufferTable]
    public class Inputs
    {
        /// <summary>
        /// Indices fix field slots, as in GroupedInputs.
        /// </summary>
        [FlatBufferItem(0)]
        public virtual ulong input_type { get; set; }

        [FlatBufferItem(1)]
        public virtual IList<string> inputs { get; set; }
    }
}
