/*
 * On method entry, reads the argument at a configured index from the context's parameter array and
 * turns it into a type name. A string argument is used as it is, a Type argument gives its
 * FullName, and any other configured argument type yields nothing. A non-empty name is passed with
 * the serializer name to RaspManager.OnDeserializing. A missing array, an index past its end, a
 * null argument or a value of the wrong runtime type all end the call quietly.
 */
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Plugins.Rasp;
using System;

namespace LanlaTra.Sensors.Rasp.Rules.Deserialization
{
    public class DeserializationMethodEnter : MethodEventHandlers.IMethodEnter
    {
        private string _serializerName;
        private int _typeParameterIndex;
        private Type _argumentType;

        public DeserializationMethodEnter(string serializerName, int typeParameterIndex, Type argType)
        {
            _serializerName = serializerName;
            _typeParameterIndex = typeParameterIndex;
            _argumentType = argType;
        }

        public void Enter(ref DataFlowContext context)
        {
            string typeName = GetTypeName(ref context);

            // A Type whose FullName is null, or an empty type string, also stops here with no
            // report.
            if (string.IsNullOrEmpty(typeName))
            {
                return;
            }
            
            RaspManager.Instance.OnDeserializing(typeName, _serializerName);
        }

        private string GetTypeName(ref DataFlowContext context)
        {
            object typeParameterObj = GetTypeParameter(ref context);
            if (typeParameterObj == null)
            {
                return null;
            }

            // The match is on the configured argument type, not on the runtime type of the value;
            // a mismatch makes the cast return null.
            if (_argumentType == typeof(String))
            {
                return typeParameterObj as String;
            }

            if (_argumentType == typeof(Type))
            {
                return (typeParameterObj as Type)?.FullName;
            }

            return null;
        }

        private object GetTypeParameter(ref DataFlowContext context)
        {
            // An index at or beyond the array length returns null instead of throwing. Example: an
            // index of 2 with two arguments gives null.
            if (context.ParamArray == null ||
                context.ParamArray.Length <= _typeParameterIndex)
            {
                return null;
            }

            return context.ParamArray[_typeParameterIndex];
        }
    }
}
