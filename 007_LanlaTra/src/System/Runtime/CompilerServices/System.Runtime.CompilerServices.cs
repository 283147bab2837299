/*
 * Defines internal attribute types that the C# compiler recognizes by name when it emits nullable
 * annotations, native-sized integer markers and ref-like struct markers. Each usage allows one
 * application per target and turns off inheritance.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
        AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed partial class NullableAttribute : Attribute
    {
        public NullableAttribute(byte value)
        {
            // A single byte applies one nullable state to the whole target and is stored as a
            // one-element array.
            NullableFlags = new[] {value};
        }

        public NullableAttribute(byte[] value)
        {
            NullableFlags = value;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface
      | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public NullableContextAttribute(byte value)
        {
            Flag = value;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
        AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed partial class NativeIntegerAttribute : Attribute
    {
        public NativeIntegerAttribute()
        {
            // The parameterless form records one true flag, marking the target itself as a native
            // integer.
            TransformFlags = new[] {true};
        }

        public NativeIntegerAttribute(bool[] value)
        {
            TransformFlags = value;
        }
    }

    /// <summary>
    /// Empty marker type; its presence on a type is the only information it carries.
    /// </summary>
    internal sealed class IsByRefLikeAttribute : Attribute
    {
    }
}
