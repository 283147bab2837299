using System;
using System.Reflection;

namespace LanlaTra.Product.Shared.BodyParsing
{
    /// <summary>
    /// Class provides an object similar to <see cref="FieldInfo"/>, used in BodyParser to iterate over object fields
    /// </summary>
    public class TelrarioFieldInfo
    {
        /// <summary>
        /// Wraps a FieldInfo so BodyParser can treat fields through one type.
        /// </summary>
        public string Name => _fieldInfo.Name;

        public Type FieldType => _fieldInfo.FieldType;

        public bool IsPublic { get; private set; }

        private readonly FieldInfo _fieldInfo;

        public TelrarioFieldInfo(FieldInfo fieldInfo)
        {
            _fieldInfo = fieldInfo;

            // Visibility is read once when the wrapper is built.
            IsPublic = _fieldInfo.IsPublic;
        }

        /// <summary>
        /// Throws what FieldInfo.GetValue throws, for example when modelObject is not of the
        /// declaring type.
        /// </summary>
        public object GetValue(object modelObject)
        {
            return _fieldInfo.GetValue(modelObject);
        }
    }
}
