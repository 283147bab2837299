using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Utility class for converting various inputs into strings.
    /// </summary>
    public static class Stringifier
    {
        /// <summary>
        /// Returns a string enumerating the fields of the type.
        /// </summary>
        /// <param name="instance">The instance to reflect over.</param>
        /// <returns>A string.</returns>
        public static string Fields(object instance)
        {
            if (instance == null)
            {
                return string.Empty;
            }

            // Output is the public fields followed by the non-public ones, each written as "{Type
            // Name: value}". Fields declared as private in base types are not returned by these
            // flags.
            var builder = new StringBuilder();

            var t = instance.GetType();

            var publicInstanceFields = t.GetFields(BindingFlags.Public | BindingFlags.Instance);

            // There is no comma between the last public entry and the first non-public entry.
            builder.Append(string.Join(",", publicInstanceFields.Select(i =>
            {
                try
                {
                    return $"{{{i.FieldType} {i.Name}: {i.GetValue(instance)}}}";
                }
                catch (Exception ex)
                {
                    // A failing read is recorded with its exception type so one bad field does not
                    // abort the whole dump.
                    return $"{{{i.FieldType} {i.Name}: FieldInfo.GetValue failed with exception '{ex.GetType()}'}}";
                }
            })));

            var nonPublicInstanceFields = t.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);

            builder.Append(string.Join(",", nonPublicInstanceFields.Select(i =>
            {
                try
                {
                    return $"{{{i.FieldType} {i.Name}: {i.GetValue(instance)}}}";
                }
                catch (Exception ex)
                {
                    return $"{{{i.FieldType} {i.Name}: FieldInfo.GetValue failed with exception '{ex.GetType()}'}}";
                }
            })));

            return builder.ToString();
        }

        /// <summary>
        /// Returns a string enumerating the properties of the type.
        /// </summary>
        /// <param name="instance">The instance to reflect over.</param>
        /// <returns>A string.</returns>
        public static string Properties(object instance)
        {
            if (instance == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();

            var t = instance.GetType();

            var publicInstanceProperties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);


            builder.Append(string.Join(",", publicInstanceProperties.Select(i =>
            {
                try
                {
                    // Calling the getter runs its code; indexed properties throw here and fall
                    // through to the catch.
                    return $"{{{i.PropertyType} {i.Name}: {i.GetValue(instance)}}}";
                }
                catch (Exception ex)
                {
                    return $"{{{i.PropertyType} {i.Name}: PropertyInfo.GetValue failed with exception '{ex.GetType()}'}}";
                }
            })));

            var nonPublicInstanceProperties = t.GetProperties(BindingFlags.NonPublic | BindingFlags.Instance);

            // As with fields, the public and non-public groups are joined with no separator
            // between them.
            builder.Append(string.Join(",", nonPublicInstanceProperties.Select(i =>
            {
                try
                {
                    return $"{{{i.PropertyType} {i.Name}: {i.GetValue(instance)}}}";
                }
                catch (Exception ex)
                {
                    return $"{{{i.PropertyType} {i.Name}: PropertyInfo.GetValue failed with exception '{ex.GetType()}'}}";
                }
            })));

            return builder.ToString();
        }

        /// <summary>
        /// Converts an array of objects into a readable inventory of the
        /// full type names in the collection.
        /// </summary>
        /// <param name="paramArray">
        /// An array of objects whose types will be recorded.
        /// </param>
        /// <returns>
        /// A string giving the length of <paramref name="paramArray"/> and
        /// listing the fully qualified name of the 
        /// <see cref="Type"/> of each item in the provided 
        /// <paramref name="paramArray"/>.
        /// </returns>
        public static string ParameterTypes(object[] paramArray)
        {
            // paramArray must not be null; unlike Fields and Properties, there is no null check.
            var builder = new StringBuilder();

            builder.Append($"paramArray.Length: {paramArray.Length}; ");

            for (int i = 0; i < paramArray.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }

                var x = paramArray[i];

                if (x != null)
                {
                    // Recursively inventory an array of objects as a component of an 
                    // inventory of arrays.
                    if (x.GetType().IsArray && x is object[] inner)
                    {
                        builder.Append("[" + ParameterTypes(inner) + "]");
                    }
                    else
                    {
                        builder.Append(x.GetType().FullName);
                    }
                }
                else
                {
                    builder.Append($"paramArray[{i}] was null");
                }
            }

            return builder.ToString();
        }
    }
}
