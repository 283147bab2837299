/*
 * Wraps a reflected property, caching at construction whether its getter is public and how many
 * index parameters that getter takes; values are read through the wrapped property.
 */
using System;
using System.Reflection;

namespace LanlaTra.Product.Shared.BodyParsing
{
    /// <summary>
    /// Class provides an object similar to <see cref="PropertyInfo"/>, used in BodyParser to iterate over object properties
    /// </summary>
    public class TelrarioPropInfo
    {
        public string Name => _propInfo.Name;

        public Type PropertyType => _propInfo.PropertyType;

        public int ParameterCount { get; }

        public bool IsPublicGetter { get;}

        private readonly PropertyInfo _propInfo;

        public TelrarioPropInfo(PropertyInfo propInfo)
        {
            _propInfo = propInfo;

            // GetGetMethod(nonPublic: false) returns null for a non-public or missing getter,
            // leaving IsPublicGetter false and ParameterCount 0.
            var getMethod = _propInfo.GetGetMethod(nonPublic: false);
            if (getMethod != null)
            {
                IsPublicGetter = true;
                ParameterCount = getMethod.GetParameters().Length;
            }
        }

        public object GetValue(object modelObject, object[] index)
        {
            return _propInfo.GetValue(modelObject, index);
        }
    }
}
