/*
 * Exception type with the standard constructor set, thrown by DelegateHelper when a named delegate
 * field is missing from the container class.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Sensors.Utilities
{
    [Serializable]
    public class DelegateHelperException : Exception
    {
        public DelegateHelperException()
        {
        }

        public DelegateHelperException(string message)
            : base(message)
        {
        }

        public DelegateHelperException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected DelegateHelperException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
