/*
 * Wraps an object expected to be a boxed System.Index. When its runtime type's full name matches,
 * the constructor binds the public instance GetOffset method through Reflect into a delegate.
 * Callers should check IsFullyBound before calling GetOffset, because the delegate stays null
 * otherwise.
 */
using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
    public class IndexAccessor : IIndexAccessor
    {
        private static readonly string TypeName = "System.Index";
        private static readonly string GetOffsetMethodName = "GetOffset";

        private readonly Func<object[], int> _getOffsetDelegate;

        public bool IsFullyBound => Instance != null && _getOffsetDelegate != null;

        public object Instance { get; set; }

        public IndexAccessor(object instance)
        {
            Instance = instance;
            if (Instance == null)
            {
                return;
            }

            var classInstance = Reflect.OnInstance(instance, TypeName);
            if (classInstance.CanBind)
            {
                _getOffsetDelegate = classInstance
                    .ForMethod(GetOffsetMethodName, BindingFlags.Public | BindingFlags.Instance)
                    .BuildDelegateWithParameters<int>();
            }
        }

        public int GetOffset(int length)
        {
            // The length is placed in an object array because that is the argument shape the bound
            // delegate takes.
            return _getOffsetDelegate.Invoke(new object[] { length });
        }
    }
}
