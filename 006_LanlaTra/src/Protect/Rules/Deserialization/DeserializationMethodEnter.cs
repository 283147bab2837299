/*
 * Reacts to entry into a deserializer method by taking the requested target type from the
 * intercepted call's arguments and passing its name, with the serializer's name, to the rule's
 * OnDeserializing. The argument position and the expected argument type are fixed per instance at
 * construction. A string argument is used as the type name directly, while a Type argument
 * contributes its FullName. A missing argument array, an out-of-range index, a null or mismatched
 * argument, or an empty name means the rule is not called.
 */
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;
using System;

namespace LanlaTra.Protect.Rules.Deserialization
{
    public class DeserializationMethodEnter : IMethodEnter
    {
        private readonly UntrustedDeserializationProtectRule _rule;
        private readonly string _serializerName;
        private readonly int _typeParameterIndex;
        private readonly Type _argumentType;

        public DeserializationMethodEnter(UntrustedDeserializationProtectRule untrustedDeserializationProtectRule, string serializerName, int typeParameterIndex, Type argType)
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
            var typeParameter = GetTypeParameter(ref context);
            if (typeParameter == null)
            {
                return null;
            }

            if (_argumentType == typeof(string))
            {
                return typeParameter as string;
            }

            if (_argumentType == typeof(Type))
            {
                return (typeParameter as Type)?.FullName;
            }
            return null;
        }

        private object GetTypeParameter(ref DataFlowContext context)
        {
            // Guards short argument arrays: with index 2 and only two arguments this returns null
            // instead of throwing.
            if (context.ParamArray == null || context.ParamArray.Length <= _typeParameterIndex)
            {
                return null;
            }

            return context.ParamArray[_typeParameterIndex];
        }
    }
}
