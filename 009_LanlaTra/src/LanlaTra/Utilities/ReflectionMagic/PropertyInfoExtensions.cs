/*
 * Adapts a PropertyInfo to the IProperty interface: ToIProperty wraps it in FieldProperty, which
 * forwards type, name and value access directly to reflection.
 */
using System;
using System.Reflection;

namespace LanlaTra.Utilities.ReflectionMagic
{
    internal class FieldProperty : IProperty
    {

        private readonly PropertyInfo property;
        internal FieldProperty(PropertyInfo property)
        {
            // Rejecting null here means ToIProperty(null) throws ArgumentNullException at once
            // instead of failing on first use.
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }

            this.property = property;
        }

        #region IProperty Members

        public Type PropertyType => this.property.PropertyType;

        /// <summary>
        /// Name, GetValue and SetValue are explicit implementations, reachable only through an
        /// IProperty reference; index is passed on to reflection for indexed properties.
        /// </summary>
        string IProperty.Name => this.property.Name;

        object IProperty.GetValue(object obj, object[] index)
        {
            return this.property.GetValue(obj, index);
        }

        void IProperty.SetValue(object obj, object value, object[] index)
        {
            this.property.SetValue(obj, value, index);
        }
        #endregion
    }

    [Obsolete("Will be made internal in a future release.")]
    public static class PropertyInfoExtensions
    {
        [Obsolete("This is an internal API. If you are using this consider opening an issue on GitHub.")]
        public static IProperty ToIProperty(this PropertyInfo info)
        {
            return new FieldProperty(info);
        }
    }
}
