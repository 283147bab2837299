/*
 * Wraps a boxed System.Index that is only reachable as object, and exposes its GetOffset through a
 * delegate built by reflection. The constructor binds the delegate only when the instance is
 * non-null and its runtime type's full name is exactly System.Index. Otherwise the accessor stays
 * unbound and IsFullyBound is false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using NLog;

namespace LanlaTra.Utilities.Reflection
{
    public class IndexAccessor : IIndexAccessor, IObjectAccessor
    {
        private const string TypeName = "System.Index";
        private const string GetOffsetMethodName = "GetOffset";

        private readonly Func<object[], int> _getOffsetDelegate;

        public bool IsFullyBound => Instance != null && _getOffsetDelegate != null;
        [MemberNotNullWhen(true, "IsFullyBound")] public object Instance { get; set; }

        public IndexAccessor(object instance)
        {
            Instance = instance;

            if (instance == null)
            {
                return;
            }

            var builder = Reflect.OnInstance(instance, TypeName);
            if (builder.CanBind)
            {
                _getOffsetDelegate = builder.ForMethod(GetOffsetMethodName, BindingFlags.Public | BindingFlags.Instance)
                              .BuildDelegateWithParameters<int>();
            }
        }

        /// <summary>
        /// Resolves the index against a collection length; for example, ^2 with length 10 gives 8.
        /// It throws when construction bound no delegate, so check IsFullyBound first.
        /// </summary>
        public int GetOffset(int length)
        {
            if (_getOffsetDelegate == null)
            {
                throw new ArgumentNullException(nameof(_getOffsetDelegate));
            }

            return _getOffsetDelegate(new object[] { length });
        }
    }
}
