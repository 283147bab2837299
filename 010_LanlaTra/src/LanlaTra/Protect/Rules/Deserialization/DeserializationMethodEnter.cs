/*
 * On entry to a deserialization call, reads one argument from the call's parameter array at a
 * configured index and turns it into a type name. It then hands that name and the serializer name
 * to the rule's OnDeserializing. If the configured argument type is string, the argument is used
 * as the name directly; if it is Type, its FullName is used. Any other configured type, a missing
 * or null argument, or an empty name ends the handling without calling the rule.
 */
using System;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.Deserialization
{
    /// <summary>
    /// This class contains the on enter event handler specific logic for deserialization methods.
    /// </summary>
    /// <remarks>
    /// Grabs the type parameter of the call and hands its type name to the rule.
    /// </remarks>
    public class DeserializationMethodEnter : IMethodEnter
    {
        private readonly UntrustedDeserializationProtectRule _rule;
        private readonly string _serializerName;
        private readonly int _typeParameterIndex;
        /// <summary>
        /// Only typeof(string) and typeof(Type) ever produce a name; any other value makes
        /// GetTypeName return null.
        /// </summary>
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
            var typeParam = GetTypeParameter(ref context);
            if (typeParam == null)
            {
                return null;
            }

            if (_argumentType == typeof(string))
            {
                return typeParam as string;
            }

            if (_argumentType != typeof(Type) || (!(typeParam is Type t)))
            {
                return null;
            }
            return t.FullName;
        }

        private object GetTypeParameter(ref DataFlowContext context)
        {
            // An index past the end returns null instead of throwing: index 2 with a two-element
            // array yields null.
            if (context.ParamArray == null || context.ParamArray.Length <= _typeParameterIndex)
            {
                return null;
            }
            return context.ParamArray[_typeParameterIndex];
        }
    }
}
