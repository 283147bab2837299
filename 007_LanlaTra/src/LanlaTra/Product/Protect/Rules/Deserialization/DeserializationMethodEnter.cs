/*
 * Method-entry hook that takes a type name from an intercepted call's arguments and reports it,
 * with the serializer name, to the untrusted-deserialization rule. Enter reads ParamArray at a
 * fixed index, and GetTypeName turns that value into a name according to the configured argument
 * type. Only a non-empty name reaches OnDeserializing. Each instance is bound to one serializer,
 * one argument position and one expected argument type.
 */
namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    using System;
    using LanlaTra.Instrumentation;
    using Sensors.Product.Protect.MethodEventHandlers;

    public class DeserializationMethodEnter : IMethodEnter
    {
        private readonly IUntrustedDeserializationProtectRule _rule;
        private readonly string _serializerName;
        private readonly int _typeParameterIndex;
        private readonly Type _argumentType;


        public DeserializationMethodEnter( IUntrustedDeserializationProtectRule untrustedDeserializationProtectRule, string serializerName, int typeParameterIndex, Type argType )
        {
            _rule = untrustedDeserializationProtectRule;
            _serializerName = serializerName;
            _typeParameterIndex = typeParameterIndex;
            _argumentType = argType;
        }

        /// <summary>
        /// A null or empty name returns without calling the rule, so the rule never sees a missing
        /// type name.
        /// </summary>
        public void Enter( ref DataflowContext context )
        {
            var targetType = GetTypeName(ref context);
            if(string.IsNullOrEmpty(targetType))
            {
                return;
            }
            _rule.OnDeserializing( targetType, _serializerName );
        }

        private string GetTypeName( ref DataflowContext context )
        {
            var param = this.GetTypeParameter(ref context);
            if(param == null)
            {
                return null;
            }

            // For string arguments the value passes through as-is, and a non-string value at that
            // index gives null.
            if(_argumentType == typeof(string))
            {
                return param as string;
            }

            // For Type arguments FullName is used, so typeof(System.Uri) yields "System.Uri". Any
            // other configured argument type yields null.
            if(_argumentType == typeof(Type))
            {
                if(param is Type)
                {
                    return ((Type)param).FullName;
                }
                return null;
            }

            return null;

        }

        private object GetTypeParameter( ref DataflowContext context )
        {
            // Guards against both a null array and an index past the end, so index 2 on a
            // two-argument call returns null instead of throwing.
            if(context.ParamArray == null || context.ParamArray.Length <= this._typeParameterIndex)
            {
                return null;
            }

            return context.ParamArray[ this._typeParameterIndex ];
        }
    }
}
