using System;

namespace DalteNo.Wrappers
{
    /// <summary>
    /// Wraps one Type for the reflection helpers (written from its callers: AssemblyWrap.GetTypes
    /// and ITypeWrap).
    /// </summary>
    public class TypeWrap : ITypeWrap
    {
        public TypeWrap(Type type)
        {
            Instance = type;
        }

        public Type Instance { get; }

        public string Name => Instance.Name;

        public string FullName => Instance.FullName;

        public string Namespace => Instance.Namespace;

        public override string ToString()
        {
            return Instance.ToString();
        }
    }
}
