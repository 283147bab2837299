/*
 * Adapts a FieldInfo to IProperty, so a field can be read and written like a property; a null
 * FieldInfo is rejected at construction.
 */
using System;
using System.Reflection;

namespace LanlaTra.Utilities.ReflectionMagic
{
    internal class Field : IProperty
    {
        private readonly FieldInfo _fieldInfo;

        internal Field(FieldInfo field)
        {
            if (field == null)
            {
                throw new ArgumentNullException(nameof(field));
            }

            _fieldInfo = field;
        }

        public Type PropertyType => _fieldInfo.FieldType;

        string IProperty.Name => _fieldInfo.Name;

        /// <summary>
        /// The index argument is ignored because fields take no indexer arguments; get and set go
        /// straight to the FieldInfo.
        /// </summary>
        object IProperty.GetValue(object obj, object[] index)
        {
            return _fieldInfo.GetValue(obj);
        }

        void IProperty.SetValue(object obj, object value, object[] index)
        {
            _fieldInfo.SetValue(obj, value);
        }
    }
}
