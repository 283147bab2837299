/*
 * Wraps a reflected field together with the slash-separated path that leads to it, so callers can
 * read the field from an object and know where it sits in the graph.
 */
using System;
using System.Reflection;

namespace LanlaTra.Sensors.BodyParsing
{
    public class TelrarioFieldInfo
    {
        public string ObjectGraphPath { get; private set; }
        private FieldInfo _fieldInfo;

        public TelrarioFieldInfo(string objectGraphPath, string typeName, FieldInfo fieldInfo)
        {
            this._fieldInfo = fieldInfo;
            // With no parent path, the path starts at the type name: type Order and field Id give
            // Order/Id, while parent Order/Items gives Order/Items/Id.
            if (String.IsNullOrEmpty(objectGraphPath))
            {
                this.ObjectGraphPath = typeName + "/" + fieldInfo.Name;
            }
            else
            {
                this.ObjectGraphPath = objectGraphPath + "/" + fieldInfo.Name;
            }
        }

        public Object GetValue(Object modelObject)
        {
            return _fieldInfo.GetValue(modelObject);
        }

        public string Name { get { return this._fieldInfo.Name; } }
        public Type FieldType { get { return this._fieldInfo.FieldType; } }
    }
}
