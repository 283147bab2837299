using System.Reflection;

namespace LanlaTra.Sensors.BodyParsing
{
    /// <summary>
    /// Saves a field type
    /// </summary>
    public class TelrarioFieldInfo
    {
        /// <summary>
        /// Gets the object graph path
        /// </summary>
        public string ObjectGraphPath { get; private set; }

        private FieldInfo _fieldInfo;

        /// <summary>
        /// Initializes a new instance of the TelrarioFieldInfo.cs class
        /// </summary>
        /// <param name="objectGraphPath">Object graph path</param>
        /// <param name="typeName">Type name</param>
        /// <param name="fieldInfo">Field info</param>
        public TelrarioFieldInfo(string objectGraphPath, string typeName, FieldInfo fieldInfo)
        {
            _fieldInfo = fieldInfo;
            // An empty path means this is a top-level field, so the path starts at the type name.
            // For example, type "Order" with field "Id" gives "Order/Id". Parent path
            // "Order/Customer" with field "Name" gives "Order/Customer/Name".
            if (string.IsNullOrEmpty(objectGraphPath))
            {
                ObjectGraphPath = typeName + "/" + fieldInfo.Name;
            }
            else
            {
                ObjectGraphPath = objectGraphPath + "/" + fieldInfo.Name;
            }
        }

        /// <summary>
        /// For the modelObject passed in returns the value of the instance's metadata.
        /// </summary>
        public object GetValue(object modelObject)
        {
            // modelObject must be an instance of the field's declaring type, or FieldInfo.GetValue
            // throws ArgumentException.
            return _fieldInfo.GetValue(modelObject);
        }


        public string Name => _fieldInfo.Name;

        public System.Type FieldType => _fieldInfo.FieldType;
    }
}
