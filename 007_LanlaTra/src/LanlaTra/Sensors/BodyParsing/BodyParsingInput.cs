/*
 * Holds one parsed body input and two reflection wrappers. Each wrapper exposes a field's or
 * property's name, type and public visibility, and reads that member's value from a given object.
 * The visibility flags and getter parameter count are worked out once, in the constructor.
 */
using System;
using LanlaTra.Sensors.BodyParsing;

namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// The constructor sets only the type, name and path, so OriginalObject, Value and CharArray
    /// stay null until a caller assigns them.
    /// </summary>
    public class BodyParsingInput
    {
        public BodyParsingInputType InputType { get; set; }
        public string OriginalObject { get; set; }
        public string ObjectGraphPath { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public char[] CharArray { get; set; }

        public BodyParsingInput(BodyParsingInputType inputType, string name, string objectGraphPath)
        {
            InputType = inputType;
            Name = name;
            ObjectGraphPath = objectGraphPath;
        }
    }
    
    public class TelrarioFieldInfo
    {
        private readonly System.Reflection.FieldInfo _fieldInfo;

        public string Name => _fieldInfo.Name;
        public Type FieldType => _fieldInfo.FieldType;
        /// <summary>
        /// This is copied from the FieldInfo once, at construction, rather than read on each
        /// access.
        /// </summary>
        public bool IsPublic { get; private set; }

        public TelrarioFieldInfo(System.Reflection.FieldInfo fieldInfo)
        {
            _fieldInfo = fieldInfo;
            IsPublic = _fieldInfo.IsPublic;
        }

        public object GetValue(object modelObject)
        {
            return _fieldInfo.GetValue(modelObject);
        }
    }
    
    public class TelrarioPropInfo
    {
        private readonly System.Reflection.PropertyInfo _propInfo;

        public string Name => _propInfo.Name;
        public Type PropertyType => _propInfo.PropertyType;
        public int ParameterCount { get; }
        public bool IsPublicGetter { get; }

        public TelrarioPropInfo(System.Reflection.PropertyInfo propInfo)
        {
            _propInfo = propInfo;

            // GetGetMethod(false) returns only a public getter. For a write-only property or a
            // non-public getter it is null, so IsPublicGetter stays false and ParameterCount stays
            // 0.
            var getterInfo = _propInfo.GetGetMethod(false);
            if (getterInfo != null)
            {
                IsPublicGetter = true;
                // This is 0 for an ordinary property and above 0 for an indexer.
                ParameterCount = getterInfo.GetParameters().Length;
            }
        }

        /// <summary>
        /// Index should be null for an ordinary property, or hold ParameterCount arguments for an
        /// indexer.
        /// </summary>
        public object GetValue(object modelObject, object[] index)
        {
            return _propInfo.GetValue(modelObject, index);
        }
    }
}
