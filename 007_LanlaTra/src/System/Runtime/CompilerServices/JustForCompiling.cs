/*
 * Declares internal attribute types in System.Runtime.CompilerServices for the compiler to emit as
 * nullable, native integer, ref safety and by-ref-like markings. Their constructors only store
 * their arguments in the NullableFlags, Flag, Version and TransformFlags members.
 */
#pragma warning disable 1591 // XML comments are stupid

using System;

#nullable enable

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Parameter |
        AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public NullableAttribute(byte flags)
        {
            // A single byte is stored as a one-element array, so readers of NullableFlags see the
            // same shape as from the array constructor.
            NullableFlags = new byte[] { flags };
        }

        public NullableAttribute(byte[] flags)
        {
            // The caller's array is stored as given, without copying.
            NullableFlags = flags;
        }
    }
    
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Method |
        AttributeTargets.Interface |
        AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public NullableContextAttribute(byte flags)
        {
            Flag = flags;
        }
    }
    
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public RefSafetyRulesAttribute(int version) => Version = version;
    }
    
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Parameter |
        AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NativeIntegerAttribute : Attribute
    {
        public NativeIntegerAttribute()
        {
            // The parameterless form is stored as one true flag.
            TransformFlags = new bool[] { true };
        }

        public NativeIntegerAttribute(bool[] flags)
        {
            TransformFlags = flags;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Has no members and no AttributeUsage, so it takes the defaults of Attribute.
    /// </summary>
    internal sealed class IsByRefLikeAttribute : Attribute
    {
        public IsByRefLikeAttribute()
        {
        }
    }
}
