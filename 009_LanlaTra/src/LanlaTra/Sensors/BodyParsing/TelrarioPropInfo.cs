using System.Reflection;

namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// Saves a property type
    /// </summary>
    public class TelrarioPropInfo
    {
        /// <summary>
        /// Gets the object graph path
        /// </summary>
        public string ObjectGraphPath { get; private set; }

        private PropertyInfo _propInfo;

        /// <summary>
        /// Initializes a new instance of the TelrarioPropInfo.cs class
        /// </summary>
        /// <param name="objectGraphPath">Object graph path</param>
        /// <param name="typeName">Type name</param>
        /// <param name="propInfo">Property info</param>
        public TelrarioPropInfo(string objectGraphPath, string typeName, PropertyInfo propInfo)
        {
            _propInfo = propInfo;
            // An empty path means a top-level property, so the path starts at the type name. For
            // example, type "Order" with property "Total" gives "Order/Total". A parent path gives
            // "Order/Lines/Total".
            if (string.IsNullOrEmpty(objectGraphPath))
            {
                ObjectGraphPath = typeName + "/" + propInfo.Name;
            }
            else
            {
                ObjectGraphPath = objectGraphPath + "/" + propInfo.Name;
            }
        }

        /// <summary>
        /// For the given object, return the value of the metadata field it instance represents.
        /// </summary>
        public object GetValue(object modelObject, object[] index)
        {
            // Pass null as index for properties that are not indexed. An exception thrown by the
            // getter reaches the caller wrapped in TargetInvocationException.
            return _propInfo.GetValue(modelObject, index);
        }

        public string Name => _propInfo.Name;

        public System.Type PropertyType => _propInfo.PropertyType;
    }
}
