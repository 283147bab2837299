/*
 * An exception carrying only a message and an optional inner exception, with no data of its own.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Startup
{
    [Serializable]
    public class VersionMismatchException : Exception
    {
        public VersionMismatchException()
        {
        }

        public VersionMismatchException(string message) : base(message)
        {
        }

        public VersionMismatchException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// This deserialization constructor, required by [Serializable], restores the base
        /// Exception state.
        /// </summary>
        protected VersionMismatchException(
          SerializationInfo info,
          StreamingContext context) : base(info, context)
        {
        }
    }
}
