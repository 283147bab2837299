/*
 * Acts as a method-entry hook that reads a type name from one argument of an intercepted
 * deserializer call and reports it, with the serializer's name, to the untrusted-deserialization
 * rule. Enter takes the argument at the configured index from the context's parameter array and
 * turns it into a name by the configured argument type. When no name results, the rule is not
 * called.
 */
using System;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.Deserialization
{
    public class DeserializationMethodEnter : IMethodEnter
    {
        private readonly UntrustedDeserializationProtectRule _rule;
        private readonly string _serializerName;
        private readonly int _typeParameterIndex;
        private readonly Type _argumentType;

        public DeserializationMethodEnter(
            UntrustedDeserializationProtectRule untrustedDeserializationProtectRule,
            string serializerName,
            int typeParameterIndex,
            Type argType)
        {
            _rule = untrustedDeserializationProtectRule;
            _serializerName = serializerName;
            _typeParameterIndex = typeParameterIndex;
            _argumentType = argType;
        }

        public void Enter(ref DataFlowContext context)
        {
            var typeName = GetTypeName(ref context);

            if (string.IsNullOrEmpty(typeName))
            {
                return;
            }

            _rule.OnDeserializing(typeName, _serializerName);
        }

        private string GetTypeName(ref DataFlowContext context)
        {
            var parameter = GetTypeParameter(ref context);
            if (parameter == null)
            {
                return null;
            }

            // Only string and Type arguments yield a name, and a Type gives its FullName; any
            // other configured argument type returns null, so Enter does nothing.
            if (_argumentType == typeof(string))
            {
                return parameter as string;
            }

            if (_argumentType == typeof(Type))
            {
                return (parameter as Type)?.FullName;
            }

            return null;
        }

        private object GetTypeParameter(ref DataFlowContext context)
        {
            // A null array or an index at or past its length returns null instead of throwing;
            // with index 1 and two parameters, the second parameter is returned.
            if (context.ParamArray != null && context.ParamArray.Length > _typeParameterIndex)
            {
                return context.ParamArray[_typeParameterIndex];
            }

            return null;
        }
    }
}
