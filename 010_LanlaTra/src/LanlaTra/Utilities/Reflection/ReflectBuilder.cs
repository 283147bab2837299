/*
 * Carries an instance, its type and a CanBind flag from Reflect into member-specific builders.
 * Each For method looks the member up on Type and passes it, which may be null when not found,
 * together with this builder to a property, method or field builder. The property and field
 * builders return null delegates when the member is missing or CanBind is false.
 */
using System;
using System.Reflection;

namespace LanlaTra.Utilities.Reflection
{
    public class ReflectBuilder
    {
        public object Instance { get; }
        public Type Type { get; }
        public bool CanBind { get; }

        public ReflectPropertyBuilder ForProperty(string name, BindingFlags bindingFlags)
        {
            return new ReflectPropertyBuilder(Type.GetProperty(name, bindingFlags), this);
        }

        public ReflectMethodBuilder ForMethod(string name, BindingFlags bindingFlags)
        {
            // Type.GetMethod by name alone throws AmbiguousMatchException when several overloads
            // match. The overloads that take parameter types select a single one.
            return new ReflectMethodBuilder(Type.GetMethod(name, bindingFlags), this);
        }

        public ReflectMethodBuilder ForMethod(string name, params Type[] types)
        {
            return new ReflectMethodBuilder(Type.GetMethod(name, types), this);
        }

        public ReflectMethodBuilder ForMethod(string name, BindingFlags bindingFlags, params Type[] types)
        {
            return new ReflectMethodBuilder(Type.GetMethod(name, bindingFlags, null, types, Array.Empty<ParameterModifier>()), this);
        }

        public ReflectFieldBuilder ForField(string name, BindingFlags bindingFlags)
        {
            return new ReflectFieldBuilder(Type.GetField(name, bindingFlags), this);
        }

        public ReflectBuilder(object instance, Type type, bool canBind)
        {
            Instance = instance;
            Type     = type;
            CanBind  = canBind;
        }
    }
}
