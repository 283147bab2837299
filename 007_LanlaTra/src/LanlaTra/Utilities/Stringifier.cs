using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace LanlaTra.Utilities
{
	/// <summary>
	/// This class contains methods that behave the same as the ToString() method of an object.
	/// These methods are intended to be used when ToString() hasn't been overridden, but its output needs to be user readable.
	/// Often times, the origin of questions from customers like, "Why does my object get logged like '(object type here)'?"
	/// </summary>
	public static class Stringifier
	{
		/// <summary>
		/// Returns a string containing the fields of an object and values. This output is similar to the ToString() method on an object.
		/// </summary>
		/// <param name="instance">The object who's fields need to be stringified.</param>
		/// <returns></returns>
		public static string Fields(object instance)
		{
			if (instance is null)
				return string.Empty;

			var stringBuilder = new StringBuilder();

			Type type = instance.GetType();

			FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
			stringBuilder.Append(string.Join(",", fields.Select(i =>
			{
				try
				{
					// The outer braces are escaped, so each entry looks like "{System.Int32 x:
					// 5}".
					return $"{{{i.FieldType} {i.Name}: {i.GetValue(instance)}}}";
				}
				catch (Exception exception)
				{
					// A getter that throws is reported in place of its value, so a single bad
					// member cannot abort the whole dump.
					return $"{{{i.FieldType} {i.Name}: FieldInfo.GetValue failed with exception '{exception.GetType()}'}}";
				}
			})));

			// The non-public members are appended straight after the public ones with no comma
			// between the two groups.
			fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
			stringBuilder.Append(string.Join(",", fields.Select(i =>
			{
				try
				{
					return $"{{{i.FieldType} {i.Name}: {i.GetValue(instance)}}}";
				}
				catch (Exception exception)
				{
					return $"{{{i.FieldType} {i.Name}: FieldInfo.GetValue failed with exception '{exception.GetType()}'}}";
				}
			})));

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Returns a string containing the properties of an object and values. This output is similar to the ToString() method on an object.
		/// </summary>
		/// <param name="instance">The object who's properties that need to be stringified.</param>
		/// <returns></returns>
		public static string Properties(object instance)
		{
			if (instance is null)
				return string.Empty;

			var stringBuilder = new StringBuilder();

			Type type = instance.GetType();

			// An indexed property would throw on GetValue without index arguments; the catch below
			// reports that case as a failure rather than crashing.
			PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
			stringBuilder.Append(string.Join(",", properties.Select(i =>
			{
				try
				{
					return $"{{{i.PropertyType} {i.Name}: {i.GetValue(instance)}}}";
				}
				catch(Exception exception)
				{
					return $"{{{i.PropertyType} {i.Name}: PropertyInfo.GetValue failed with exception '{exception.GetType()}'}}";
				}
			})));

			properties = type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic);
			stringBuilder.Append(string.Join(",", properties.Select(i =>
			{
				try
				{
					return $"{{{i.PropertyType} {i.Name}: {i.GetValue(instance)}}}";
				}
				catch (Exception exception)
				{
					return $"{{{i.PropertyType} {i.Name}: PropertyInfo.GetValue failed with exception '{exception.GetType()}'}}";
				}
			})));

			return stringBuilder.ToString();
		}

		public static string ParameterTypes(object[] paramArray)
		{
			var stringBuilder = new StringBuilder();

			// A null paramArray throws here. The count comes first and the types follow it in
			// order.
			Append("paramArray.Length: {0}; ", paramArray.Length);

			for (var i = 0; i < paramArray.Length; i++)
			{
				if (i > 0)
				{
					stringBuilder.Append(", ");
				}

				var parameterValue = paramArray[i];

				if (parameterValue != null)
				{
					if (parameterValue.GetType().IsArray)
					{
						// Only reference-type arrays are expanded recursively; an array such as
						// int[] is reported simply by its type name.
						if (parameterValue is object[] parameterArray)
						{
							Append("[" + ParameterTypes(parameterArray) + "]");
							continue;
						}
					}

					Append(parameterValue.GetType().FullName);
				}
				else
				{
					Append("paramArray[{0}] was null", i);
				}
			}

			return stringBuilder.ToString();

			void Append(string formatString, object value = null)
			{
				// Without a value the text is appended verbatim, so type names that contain braces
				// are never passed to string.Format.
				stringBuilder.Append(value == null ? formatString : string.Format(formatString, value));
			}
		}
	}
}
