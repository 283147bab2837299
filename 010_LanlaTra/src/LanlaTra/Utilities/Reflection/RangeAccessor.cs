/*
 * Wraps a boxed System.Range and exposes its GetOffsetAndLength through a reflection-built
 * delegate that receives its arguments as an object array. The delegate is bound only for a
 * non-null instance whose type's full name is System.Range, which IsFullyBound reports.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using NLog;

namespace LanlaTra.Utilities.Reflection
{
    public class RangeAccessor : IRangeAccessor, IObjectAccessor
    {
        private const string TypeName = "System.Range";
        private const string GetOffsetAndLengthMethodName = "GetOffsetAndLength";

        private readonly Func<object[], (int, int)> _getOffsetAndLengthDelegate;

        public bool IsFullyBound => Instance != null && _getOffsetAndLengthDelegate != null;
        [MemberNotNullWhen(true, "IsFullyBound")] public object Instance { get; set; }

        public RangeAccessor(object instance)
        {
            Instance = instance;
            
            if (instance == null)
            {
                return;
            }

            var builder = Reflect.OnInstance(instance, TypeName);
            if (builder.CanBind)
            {
                _getOffsetAndLengthDelegate = builder.ForMethod(GetOffsetAndLengthMethodName, BindingFlags.Public | BindingFlags.Instance)
                                               .BuildDelegateWithParameters<(int, int)>();
            }
        }

        /// <summary>
        /// Resolves the range against a length; for example, 2..^1 with length 10 yields offset 2
        /// and length 7. It throws if no delegate was bound.
        /// </summary>
        public (int Offset, int Length) GetOffsetAndLength(int length)
        {
            if (_getOffsetAndLengthDelegate == null)
            {
                throw new ArgumentNullException(nameof(_getOffsetAndLengthDelegate));
            }

            // The length is boxed into a one-element array to match the single int parameter of
            // GetOffsetAndLength.
            return _getOffsetAndLengthDelegate(new object[] { length });
        }
    }
}
