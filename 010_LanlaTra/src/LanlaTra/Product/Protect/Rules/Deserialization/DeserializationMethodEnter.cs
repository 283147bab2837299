/*
 * On entry to an instrumented deserialization call, reads one argument from the call's parameter
 * array, turns it into a type name and passes that name with the serializer name to the rule's
 * OnDeserializing. The argument can be a string holding a type name or a System.Type object, and
 * _argumentType decides which form is accepted. If there is no parameter array, the array is too
 * short, the argument is null or of the wrong form, or the name comes out null or empty, the rule
 * is not called.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    public class DeserializationMethodEnter : IMethodEnter
    {
        private readonly IUntrustedDeserializationProtectRule _rule;
        private readonly string _serializerName;
        /// <summary>
        /// Zero-based position in ParamArray; for example, index 2 needs at least three entries.
        /// </summary>
        private readonly int _typeParameterIndex;
        /// <summary>
        /// Declared type of the watched parameter; only string and System.Type produce a name, and
        /// any other type makes GetTypeName return null.
        /// </summary>
        private readonly System.Type _argumentType;

        public DeserializationMethodEnter(IUntrustedDeserializationProtectRule untrustedDeserializationProtectRule, string deserializerName, int typeParameterIndex, System.Type argType)
        {
            _rule = untrustedDeserializationProtectRule;
            _serializerName = deserializerName;
            _typeParameterIndex = typeParameterIndex;
            _argumentType = argType;
        }

        public void Enter(ref DataflowContext context)
        {
            var typeName = GetTypeName(ref context);
            // Also catches an empty string argument, such as "", so the rule never receives a
            // blank type name.
            if (string.IsNullOrEmpty(typeName))
            {
                return;
            }

            _rule.OnDeserializing(typeName, _serializerName);
        }

        private string GetTypeName(ref DataflowContext context)
        {
            var typeParameter = GetTypeParameter(ref context);
            if (typeParameter == null)
            {
                return null;
            }

            // They're passing a string name of the Type
            if (_argumentType == typeof(string))
            {
                // The `as` cast gives null when the runtime value is not a string, and Enter then
                // skips the rule.
                return typeParameter as string;
            }

            // They've passed a Type (cast to an object)
            if (_argumentType == typeof(System.Type) && typeParameter is System.Type type)
            {
                // Namespace-qualified name; Type.FullName can be null for some types, such as
                // generic type parameters, and Enter then skips the rule.
                return type.FullName;
            }

            return null;
        }

        private object GetTypeParameter(ref DataflowContext context)
        {
            if (context.ParamArray == null)
            {
                return null;
            }

            // Guards the indexing below: with an index of 2 and only two arguments, this returns
            // null instead of throwing IndexOutOfRangeException.
            if (context.ParamArray.Length <= _typeParameterIndex)
            {
                return null; // We don't have the type parameter available
            }

            return context.ParamArray[_typeParameterIndex];
        }
    }
}
