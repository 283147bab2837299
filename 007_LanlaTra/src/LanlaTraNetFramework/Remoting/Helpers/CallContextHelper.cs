using System;
using System.Runtime.Remoting.Messaging;

namespace LanlaTraNetFramework.Remoting.Helpers
{
    /// <summary>
    /// Stores per-request values in the logical call context under a "Telrario." prefix, so keys
    /// never collide with other users of the same slots.
    /// </summary>
    public static class CallContextHelper
    {
        private const string KeyPrefix = "Telrario.";

        public static void LogicalSetData(string key, object obj)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // The value is stored serialized to bytes, so readers get a fresh copy rather than the
            // caller's instance.
            CallContext.LogicalSetData(KeyPrefix + key, BinarySerializationHelper.Serialize(obj));
        }

        public static T LogicalGetData<T>(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            // A missing key yields a null array passed to the deserializer; a stored value of
            // another type fails the cast.
            return (T)BinarySerializationHelper.Deserialize((byte[])CallContext.LogicalGetData(KeyPrefix + key));
        }

        public static void FreeNamedDataSlot(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            CallContext.FreeNamedDataSlot(KeyPrefix + key);
        }
    }
}
