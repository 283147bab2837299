/*
 * Holds an object expected to be a MethodInfo. No delegates are bound, so IsFullyBound depends
 * only on the instance being non-null.
 */
using System.Diagnostics.CodeAnalysis;
using NLog;

namespace LanlaTra.Utilities.Reflection
{
    public class MethodInfoAccessor : IMethodInfoAccessor, IObjectAccessor
    {
        private static readonly string TypeName = "System.Reflection.MethodInfo";
        public bool IsFullyBound => Instance != null;
        [MemberNotNullWhen(true, "IsFullyBound")] public object Instance { get; set; }

        /// <summary>
        /// This two-parameter shape lets ObjectAccessorFactory build the accessor by passing itself
        /// followed by the instance.
        /// </summary>
        public MethodInfoAccessor(IObjectAccessorFactory objectAccessorFactory, object instance)
        {
            Instance = instance;
            
            if (instance != null)
            {
                _ = Reflect.OnInstance(instance, TypeName).CanBind;
            }
        }
    }
}
