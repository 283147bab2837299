/*
 * Wraps an object expected to be a boxed System.Range. When its runtime type's full name matches,
 * the constructor binds Range's public GetOffsetAndLength into a delegate returning the (offset,
 * length) tuple. IsFullyBound must be true before calling GetOffsetAndLength, because the delegate
 * is null for a null instance or a mismatched type.
 */
using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
    public class RangeAccessor : IRangeAccessor
    {
        private static readonly string TypeName = "System.Range";
        private static readonly string GetOffsetAndLengthMethodName = "GetOffsetAndLength";

        private readonly Func<object[], ValueTuple<int, int>> _getOffsetAndLengthDelegate;

        public bool IsFullyBound => Instance != null && _getOffsetAndLengthDelegate != null;

        public object Instance { get; set; }

        public RangeAccessor(object instance)
        {
            Instance = instance;
            if (Instance == null)
            {
                return;
            }

            var classInstance = Reflect.OnInstance(instance, TypeName);
            if (classInstance.CanBind)
            {
                _getOffsetAndLengthDelegate = classInstance
                    .ForMethod(GetOffsetAndLengthMethodName, BindingFlags.Public | BindingFlags.Instance)
                    .BuildDelegateWithParameters<ValueTuple<int, int>>();
            }
        }

        /// <summary>
        /// For the range 2..^1 over a length of 10, Range.GetOffsetAndLength gives offset 2 and
        /// length 7 (end index 9 minus 2).
        /// </summary>
        public ValueTuple<int, int> GetOffsetAndLength(int length)
        {
            return _getOffsetAndLengthDelegate.Invoke(new object[] { length });
        }
    }
}
