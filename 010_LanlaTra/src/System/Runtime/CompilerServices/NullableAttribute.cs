/*
 * Defines the attribute the C# compiler uses for nullable annotations, holding one byte flag for
 * each annotated part of a type. The single-byte constructor wraps its flag in a one-element
 * array. The array constructor keeps the given array reference without copying it.
 */
namespace System.Runtime.CompilerServices {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag) {
            NullableFlags = new byte[] { flag };
        }

        public NullableAttribute(byte[] flags) {
            NullableFlags = flags;
        }

    }
}
