/*
 * Exception that DelegateHelper throws when the container class has no public static field with
 * the requested delegate name.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Sensors.Utilities {
    /// <summary>
    /// Together with the protected constructor, this follows the standard pattern that lets the
    /// exception be serialized.
    /// </summary>
    [Serializable]
    public class DelegateHelperException : Exception {
        public DelegateHelperException() {
        }

        public DelegateHelperException(string message) : base(message) {
        }

        public DelegateHelperException(string message, Exception inner) : base(message, inner) {
        }

        /// <summary>
        /// Called by the serializer to rebuild an instance from stored data.
        /// </summary>
        protected DelegateHelperException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) {
        }
    }
}
