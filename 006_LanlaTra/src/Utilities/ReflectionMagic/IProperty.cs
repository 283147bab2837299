/*
 * Reflection-style property accessor exposing a name, a type, and indexed get and set on a given
 * object.
 */
using System;

namespace LanlaTra.Utilities.ReflectionMagic
{
    public interface IProperty
    {
        object GetValue(object obj, object[] index);
        void SetValue(object obj, object value, object[] index);
        string Name { get; }
        Type PropertyType { get; }
    }
}
