/*
 * Holds an object for consumers of IMethodInfoAccessor. The constructor binds no members, so
 * IsFullyBound is true whenever Instance is non-null.
 */
using System.Reflection;

namespace LanlaTra.Reflection
{
    public class MethodInfoAccessor : IMethodInfoAccessor
    {
        private static readonly string TypeName = typeof(MethodInfo).FullName;

        /// <summary>
        /// The (IObjectAccessorFactory, object) signature is one of the two constructor shapes that
        /// ObjectAccessorFactory can fill.
        /// </summary>
        public MethodInfoAccessor(IObjectAccessorFactory accessorFactory, object instance)
        {
            Instance = instance;

            if (Instance == null)
            {
                return;
            }

            var classInstance = Reflect.OnInstance(instance, TypeName);
            if (!classInstance.CanBind)
            {
                return;
            }
        }

        public bool IsFullyBound => Instance != null;

        public object Instance { get; set; }
    }
}
