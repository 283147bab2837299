/*
 * Wraps a reflected property and reads its value through the wrapped PropertyInfo. Construction
 * looks only for a public getter: if one exists, IsPublicGetter is true and ParameterCount holds
 * its parameter count, which is nonzero for indexers; otherwise both keep their defaults, false
 * and 0.
 */
using System;
using System.Reflection;

namespace LanlaTra.Product.Shared.BodyParsing
{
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
            MethodInfo getter = _propInfo.GetGetMethod(false);
            if (getter != null)
            {
                IsPublicGetter = true;
                ParameterCount = getter.GetParameters().Length;
            }
        }

        public object GetValue(object modelObject, object[] index)
        {
            return _propInfo.GetValue(modelObject, index);
        }
    }
}
