/*
 * Read-only value type holding one batch input's value, key and type.
 */
using System;

namespace Telrario.AgentLib
{
    public readonly struct EvaluateInputBatchItem
    {
        public string Value { get; }

        public string Key { get; }

        public InputType Type { get; }
    }
}
