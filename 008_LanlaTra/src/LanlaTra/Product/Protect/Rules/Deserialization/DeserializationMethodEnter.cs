/*
 * Method-entry hook that takes a type name from one argument of an intercepted deserialization
 * call and reports it, with the serializer's name, to the untrusted-deserialization rule. Enter
 * asks GetTypeName, which gets the raw argument from GetTypeParameter and then converts it
 * according to the argument type given at construction; a null or empty name means nothing is
 * reported.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using System;

namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    public class DeserializationMethodEnter : IMethodEnter
    {
        private readonly IUntrustedDeserializationProtectRule _rule;
        private readonly string _serializerName;
        private readonly int _typeParameterIndex;
        private readonly Type _argumentType;

        public DeserializationMethodEnter(IUntrustedDeserializationProtectRule untrustedDeserializationProtectRule, string serializerName, int typeParameterIndex, Type argType)
        {
            _rule = untrustedDeserializationProtectRule;
            _serializerName = serializerName;
            _typeParameterIndex = typeParameterIndex;
            _argumentType = argType;
        }

        public void Enter(ref DataflowContext context)
        {
            var typeName = GetTypeName(ref context);
            if (string.IsNullOrEmpty(typeName))
            {
                return;
            }

            _rule.OnDeserializing(typeName, _serializerName);
        }

        private string GetTypeName(ref DataflowContext context)
        {
            var arg = GetTypeParameter(ref context);
            if (arg == null)
            {
                return null;
            }

            // Only an exact string or Type setting yields a name. A Type argument gives its
            // FullName, which can be null, and any other configured type gives null.
            if (_argumentType == typeof(string))
            {
                return arg as string;
            }

            if (_argumentType == typeof(Type))
            {
                return arg is Type type ? type.FullName : null;
            }

            return null;
        }

        private object GetTypeParameter(ref DataflowContext context)
        {
            // An index past the end gives null, so Enter reports nothing; for example, index 2
            // with two arguments.
            if (context.ParamArray == null || context.ParamArray.Length <= _typeParameterIndex)
            {
                return null;
            }

            return context.ParamArray[_typeParameterIndex];
        }
    }
}
