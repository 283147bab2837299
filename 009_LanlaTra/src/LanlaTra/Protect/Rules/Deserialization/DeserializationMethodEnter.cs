/*
 * Hooks a deserialization call. On method entry it reads one argument, turns it into a type name
 * and passes that name with the serializer's name to the untrusted-deserialization rule. The
 * constructor fixes which argument is read and how it is read. Enter calls ExtractTypeName, which
 * uses ExtractParameters for bounds-checked access to the argument array.
 */
using System;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.Deserialization
{
    public class DeserializationMethodEnter : IMethodEnter
    {
        private readonly UntrustedDeserializationProtectRule untrustedDeserializationProtectRule;
        private readonly string serializerName;
        /// <summary>
        /// Zero-based position in the intercepted call's argument array; an index past the end
        /// means nothing is reported.
        /// </summary>
        private readonly int typeParameterIndex;
        /// <summary>
        /// Selects how the argument is read: typeof(string) uses the value itself, typeof(Type)
        /// uses its FullName, and any other type yields no name.
        /// </summary>
        private readonly Type argType;

        public DeserializationMethodEnter(UntrustedDeserializationProtectRule untrustedDeserializationProtectRule, string serializerName, int typeParameterIndex, Type argType)
        {
            this.untrustedDeserializationProtectRule = untrustedDeserializationProtectRule;
            this.serializerName = serializerName;
            this.typeParameterIndex = typeParameterIndex;
            this.argType = argType;
        }

        public void Enter(ref DataFlowContext context)
        {
            string updatedContext = ExtractTypeName(ref context);
            // A null or empty name ends the call without notifying the rule; a missing argument or
            // a value of the wrong kind gives null.
            if (string.IsNullOrEmpty(updatedContext))
            {
                return;
            }
            untrustedDeserializationProtectRule.OnDeserializing(updatedContext, serializerName);
        }

        private string ExtractTypeName(ref DataFlowContext context)
        {
            object parameter = ExtractParameters(ref context);
            if (parameter == null)
            {
                return null;
            }

            if (argType == typeof(string))
            {
                return parameter as string;
            }
            if (argType == typeof(Type))
            {
                if (!(parameter is Type parameterType))
                {
                    return null;
                }

                return parameterType.FullName;
            }

            return null;
        }

        private object ExtractParameters(ref DataFlowContext context)
        {
            if (context.ParamArray == null || context.ParamArray.Length <= typeParameterIndex)
            {
                return null;
            }

            return context.ParamArray[typeParameterIndex];
        }
    }
}
