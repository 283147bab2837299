using System.Reflection;

namespace LanlaTra.Sensors.BodyParsing
{
	/// <summary>
	/// This holds the reflection data to get/cache the Telrario traversable FieldInfo
	/// </summary>
	public class TelrarioFieldInfo
	{
		/// <summary>
		/// Wraps FieldInfo and builds a slash-separated path once, at construction.
		/// </summary>
		private FieldInfo _fieldInfo;

		public string ObjectGraphPath { get; private set; }

		/// <summary>
		/// TelrarioFieldInfo constructor
		/// </summary>
		/// <param name="objectGraphPath">The object graph path for this field relative to the top level object we're inspecting</param>
		/// <param name="typeName">The type name, used as the path root when no object graph path is given.</param>
		/// <param name="fieldInfo">The FieldInfo property to wrap.</param>
		public TelrarioFieldInfo(string objectGraphPath, string typeName, FieldInfo fieldInfo)
		{
			_fieldInfo = fieldInfo;
			
			// With no parent path, the type name becomes the root. For type Foo and field bar the
			// path is "Foo/bar".
			if (string.IsNullOrEmpty(objectGraphPath))
				ObjectGraphPath = typeName + "/" + fieldInfo.Name;
			else
				ObjectGraphPath = objectGraphPath + "/" + fieldInfo.Name;
		}

		/// <summary>
		/// Gets the reflection value for this FieldInfo for the specified model object.
		/// </summary>
		/// <param name="modelObject">The object to fetch this field from.</param>
		/// <returns></returns>
		public object GetValue(object modelObject)
		{
			return _fieldInfo.GetValue(modelObject);
		}

		public string Name
		{
			get
			{
				return _fieldInfo.Name;
			}
		}

		public System.Type FieldType
		{
			get
			{
				return _fieldInfo.FieldType;
			}
		}
	}

	/// <summary>
	/// This holds the reflection data to get/cache the Telrario traversable PropertyInfo
	/// </summary>
	public class TelrarioPropInfo
	{
		/// <summary>
		/// This is the PropertyInfo counterpart of TelrarioFieldInfo and uses the same path rule.
		/// </summary>
		private PropertyInfo _propInfo;

		public string ObjectGraphPath { get; private set; }

		/// <summary>
		/// TelrarioPropInfo constructor
		/// </summary>
		/// <param name="objectGraphPath">The object graph path for this field relative to the top level object we're inspecting</param>
		/// <param name="typeName">The type name, used as the path root when no object graph path is given.</param>
		/// <param name="propInfo">The PropertyInfo to wrap.</param>
		public TelrarioPropInfo(string objectGraphPath, string typeName, PropertyInfo propInfo)
		{
			_propInfo = propInfo;

			// For type Foo and property Bar with no parent path, the path is "Foo/Bar". With
			// parent "Foo/x" it is "Foo/x/Bar".
			if (string.IsNullOrEmpty(objectGraphPath))
				ObjectGraphPath = typeName + "/" + propInfo.Name;
			else
				ObjectGraphPath = objectGraphPath + "/" + propInfo.Name;
		}

		/// <summary>
		/// Gets the reflection value for this PropertyInfo for the specified model object.
		/// </summary>
		/// <param name="modelObject">The object to fetch this field from.</param>
		/// <param name="index">Holds the values of the indexed properties. This value may be null for non-indexed properties.</param>
		/// <returns></returns>
		public object GetValue(object modelObject, object[] index)
		{
			// Indexed properties need a matching index array. Otherwise pass null.
			return _propInfo.GetValue(modelObject, index);
		}

		public string Name
		{
			get
			{
				return _propInfo.Name;
			}
		}

		public System.Type PropertyType
		{
			get
			{
				return _propInfo.PropertyType;
			}
		}
	}
}
