/*
 * Defines the attribute the C# compiler uses to give a type or member a default nullable flag. A
 * NullableAttribute on an inner element can override that default.
 */
namespace System.Runtime.CompilerServices {
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute {
        /// <summary>
        /// Set once by the constructor and read-only afterwards.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag) {
            Flag = flag;
        }
    }
}
