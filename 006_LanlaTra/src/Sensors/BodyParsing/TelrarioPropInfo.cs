/*
 * Wraps a reflected property together with the slash-separated path that leads to it, so callers
 * can read the property from an object and know where it sits in the graph.
 */
using System;
using System.Reflection;

namespace LanlaTra.Sensors.BodyParsing
{
    public class TelrarioPropInfo
    {
        public string ObjectGraphPath { get; private set; }
        private PropertyInfo _propInfo;

        public TelrarioPropInfo(string objectGraphPath, string typeName, PropertyInfo propInfo)
        {
            this._propInfo = propInfo;
            // With no parent path, the path starts at the type name: type Order and property Total
            // give Order/Total, while parent Order/Lines gives Order/Lines/Total.
            if (String.IsNullOrEmpty(objectGraphPath))
            {
                this.ObjectGraphPath = typeName + "/" + propInfo.Name;
            }
            else
            {
                this.ObjectGraphPath = objectGraphPath + "/" + propInfo.Name;
            }
        }

        /// <summary>
        /// Pass null for an ordinary property; an indexed property needs one index argument per
        /// index parameter.
        /// </summary>
        public Object GetValue(Object modelObject, Object[] index)
        {
            return _propInfo.GetValue(modelObject, index);
        }

        public string Name { get { return this._propInfo.Name; } }
        public Type PropertyType { get { return this._propInfo.PropertyType; } }
    }
}
