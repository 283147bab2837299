/*
 * Wraps a reflected field to expose its name, type and value reader, and records once at
 * construction whether the field is public, so later checks need no further reflection query.
 */
using System;
using System.Reflection;

namespace LanlaTra.Product.Shared.BodyParsing
{
    public class TelrarioFieldInfo
    {
        private readonly FieldInfo _fieldInfo;

        public string Name => _fieldInfo.Name;

        public Type FieldType => _fieldInfo.FieldType;

        public bool IsPublic { get; }

        public TelrarioFieldInfo(FieldInfo fieldInfo)
        {
            _fieldInfo = fieldInfo;
            IsPublic = _fieldInfo.IsPublic;
        }

        public object GetValue(object modelObject)
        {
            return _fieldInfo.GetValue(modelObject);
        }
    }
}
