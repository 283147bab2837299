#region Using Directives

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

#endregion

namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// Holds parsed form/body data.
    /// </summary>
    public class BodyParsingInput
    {
        /// <summary>
        /// Input type
        /// </summary>
        public BodyParsingInputType InputType { get; set; }

        /// <summary>
        /// The object String before object graph processing.
        /// </summary>
        public string OriginalObject { get; set; }

        /// <summary>
        /// The object graph path for this input
        /// </summary>
        public string ObjectGraphPath { get; set; }

        /// <summary>
        /// The input Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The input Value
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The input Char array
        /// </summary>
        public char[] CharArray { get; set; }

        /// <summary>
        /// Value, OriginalObject and CharArray stay null until the caller sets them.
        /// </summary>
        public BodyParsingInput(BodyParsingInputType inputType, string name, string objectGraphPath)
        {
            InputType = inputType;
            Name = name;
            ObjectGraphPath = objectGraphPath;
        }
    }

    /// <summary>
    /// Helper class encapsulating a field info or property info
    /// </summary>
    public class TelrarioFieldInfo
    {
        private readonly FieldInfo _fieldInfo;
        public string Name => _fieldInfo.Name;
        public Type FieldType => _fieldInfo.FieldType;
        public bool IsPublic { get; private set; }

        public TelrarioFieldInfo(FieldInfo fieldInfo)
        {
            _fieldInfo = fieldInfo;
            // IsPublic is read once here and is not refreshed later.
            IsPublic = _fieldInfo.IsPublic;
        }
        public object GetValue(object modelObject)
        {
            return _fieldInfo.GetValue(modelObject);
        }
    }

    /// <summary>
    /// Helper class encapsulating a field info or property info
    /// </summary>
    public class TelrarioPropInfo
    {
        private readonly PropertyInfo _propInfo;
        public string Name => _propInfo.Name;
        public Type PropertyType => _propInfo.PropertyType;
        public int ParameterCount { get; }
        public bool IsPublicGetter { get; }

        public TelrarioPropInfo(PropertyInfo propInfo)
        {
            _propInfo = propInfo;
            // GetGetMethod(false) returns only a public getter. Without one, ParameterCount stays
            // 0 and IsPublicGetter stays false.
            var getMethod = _propInfo.GetGetMethod(false);
            if (getMethod == null)
            {
                return;
            }
            // A count above 0 marks an indexer, and GetValue then needs an index array of that
            // length.
            ParameterCount = getMethod.GetParameters().Length;
            IsPublicGetter = true;
        }

        public object GetValue(object modelObject, object[] index)
        {
            return _propInfo.GetValue(modelObject, index);
        }
    }

    // BodyParsingInput Comparer
    // Distinct for C# default compares by memory address     
    internal class DistinctBodyInputsComparer : IEqualityComparer<BodyParsingInput>
    {

        // Determines if objects are equal
        public bool Equals(BodyParsingInput x, BodyParsingInput y)
        {
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            // Only Value is compared; type, name and path are ignored. Distinct therefore keeps
            // just the first of several inputs that share a value, and two null values count as
            // equal.
            return x.Value == y.Value;
        }

        public int GetHashCode(BodyParsingInput obj)
        {
            // The hash uses Value only, to match Equals. A null Value hashes to 0.
            return obj.Value?.GetHashCode() ?? 0;
        }
    }
}
