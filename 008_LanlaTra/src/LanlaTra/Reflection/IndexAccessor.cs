using System;
using System.Linq;
using System.Reflection;

namespace LanlaTra.Reflection
{
    /// <summary>
    /// An accessor into the underlying package substitute class for System.Index (which is a struct in .NET Core 3.0)
    /// </summary>
    public class IndexAccessor : IIndexAccessor
    {
        private static readonly string TypeName = "System.Index";
        private static readonly string GetOffsetMethodName = "GetOffset";

        private readonly Func<object[], int> _getOffsetDelegate;

        /// <inheritdoc />
        public bool IsFullyBound => this.Instance != null && this._getOffsetDelegate != null;

        /// <inheritdoc />
        public object Instance { get; set; }

        /// <summary>
        /// Create a new instance of the index class
        /// </summary>
        /// <param name="instance"></param>
        public IndexAccessor(object instance)
        {
            this.Instance = instance;

            if (this.Instance != null)
            {
                // Binding only succeeds when the runtime type's full name is exactly
                // "System.Index". Any other instance leaves the delegate null and IsFullyBound
                // false.
                var reflect = Reflect.OnInstance(instance, TypeName);

                if (reflect.CanBind)
                {
                    this._getOffsetDelegate = reflect
                        .ForMethod(GetOffsetMethodName, BindingFlags.Public | BindingFlags.Instance)
                        .BuildDelegateWithParameters<int>();
                }
            }
        }

        /// <summary>
        /// This is the function that adjusts the index for length
        /// </summary>
        /// <param name="length"></param>
        public int GetOffset(int length)
        {
            // The length is boxed into an argument array for the late-bound call. Calling this
            // when IsFullyBound is false throws, because the delegate is null.
            return this._getOffsetDelegate(new object[] { length });
        }
    }
}
