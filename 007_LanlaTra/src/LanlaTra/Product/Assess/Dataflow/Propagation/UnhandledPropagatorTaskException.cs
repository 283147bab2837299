/*
 * Exception for a propagator rule whose Task return type and target have no handler. It provides
 * the standard constructors, including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Product.Assess.Dataflow.Propagation;

[Serializable]
public class UnhandledPropagatorTaskException : Exception
{
    public UnhandledPropagatorTaskException()
    {
    }

    public UnhandledPropagatorTaskException(string message)
        : base(message)
    {
    }

    public UnhandledPropagatorTaskException(string message, Exception inner)
        : base(message, inner)
    {
    }

    protected UnhandledPropagatorTaskException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}
