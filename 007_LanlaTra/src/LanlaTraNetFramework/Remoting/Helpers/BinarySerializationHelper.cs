/*
 * Turns objects into byte arrays and back with BinaryFormatter. A fresh formatter is built for
 * each call, so Serialize and Deserialize share no state. Each formatter gets a binder that
 * resolves every incoming type name against the executing assembly, whatever assembly name the
 * stream recorded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace LanlaTraNetFramework.Remoting.Helpers
{
    public static class BinarySerializationHelper
    {
        /// <summary>
        /// Rejects null up front; the bytes returned are a copy of the whole MemoryStream the
        /// formatter wrote into.
        /// </summary>
        public static byte[] Serialize(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            using var memoryStream = new MemoryStream();

            CreateBinaryFormatter().Serialize(memoryStream, obj);
            return memoryStream.ToArray();
        }

        public static object Deserialize(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            using var memoryStream = new MemoryStream(bytes);

            return CreateBinaryFormatter().Deserialize(memoryStream);
        }

        private static BinaryFormatter CreateBinaryFormatter()
        {
            return new BinaryFormatter
            {
                Binder = new TypeFinderBinder()
            };
        }

        private class TypeFinderBinder : SerializationBinder
        {
            // docs: https://docs.microsoft.com/en-us/dotnet/api/system.runtime.serialization.binaryformatter.binder
            private static readonly string AssemblyName = Assembly.GetExecutingAssembly().FullName;

            /// <summary>
            /// Ignores assemblyName: type name X is looked up as "X, " plus this assembly's full
            /// name, and Type.GetType returns null rather than throwing when that lookup fails.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                return Type.GetType(string.Format(
                    CultureInfo.InvariantCulture, "{0}, {1}", typeName, AssemblyName));
            }
        }
    }
}
