using System;
using System.Reflection;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// An accessor into the underlying package substitute class for System.Range (which is a struct in .NET Core 3.0)
    /// </summary>
    public class RangeAccessor : IRangeAccessor
    {
        private static readonly string TypeName = "System.Range";
        private static readonly string GetOffsetAndLengthMethodName = "GetOffsetAndLength";

        private readonly Func<object[], (int offset, int length)> _getOffsetAndLengthDelegate;

        /// <inheritdoc />
        public bool IsFullyBound => this.Instance != null && this._getOffsetAndLengthDelegate != null;

        /// <inheritdoc />
        public object Instance { get; set; }

        public RangeAccessor(object instance)
        {
            this.Instance = instance;

            if (this.Instance != null)
            {
                var reflect = Reflect.OnInstance(instance, TypeName);

                // Binding needs the runtime type to be named exactly "System.Range", otherwise the
                // delegate stays null.
                if (reflect.CanBind)
                {
                    this._getOffsetAndLengthDelegate = reflect
                        .ForMethod(GetOffsetAndLengthMethodName, BindingFlags.Public | BindingFlags.Instance)
                        .BuildDelegateWithParameters<(int, int)>();
                }
            }
        }

        /// <summary>
        /// Compute the effective offset and length of our range based on the given length
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public (int offset, int length) GetOffsetAndLength(int length)
        {
            // This throws if the accessor is not fully bound. The target method's tuple result
            // must cast to (int, int).
            return this._getOffsetAndLengthDelegate(new object[] { length });
        }
    }
}
