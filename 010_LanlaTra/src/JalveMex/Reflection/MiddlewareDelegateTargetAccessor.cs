using System;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Reads the path captured on a delegate's target object, which is the path a conditional
    /// branch matches.
    /// </summary>
    public class MiddlewareDelegateTargetAccessor : IMiddlewareDelegateTargetAccessor, IObjectAccessor
    {
        /// <summary>
        /// Null when the target has no public instance field named path.
        /// </summary>
        private readonly Func<PathString> _getPathDelegate;

        /// <summary>
        /// Gets a value indicating whether this accessor
        /// has been fully bound to the wrapped object instance and its expected properties.
        /// </summary>
        /// <remarks>
        /// Done using the LanlaTra.Utilities.Reflection infrastructure in order to create an accessor of the
        /// basic types needed.
        /// </remarks>
        /// <seealso cref="LanlaTra.Utilities.Reflection"/>
        public bool IsFullyBound => _getPathDelegate != null;

        /// <summary>
        /// Gets the wrapped instance.
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// Null either when binding failed or when there is no delegate; the wrapped value is
        /// returned unchanged otherwise.
        /// </summary>
        public PathString? Path => _getPathDelegate?.Invoke();

        public MiddlewareDelegateTargetAccessor(object instance)
        {
            // The captured field may hold either a string or a PathString, so both are turned into
            // a PathString.
            PathString CoerceToPathString(object value)
            {
                // A string goes through PathString's implicit conversion; for example "/api"
                // becomes a PathString whose Value is "/api".
                if (value is string result)
                {
                    return result;
                }

                // Any value that is neither a string nor a PathString makes this cast throw when
                // Path is read.
                return (PathString)value;
            }

            Instance = instance;

            // The type check is skipped because a delegate target can be any compiler-generated
            // class; only a field named path is required.
            _getPathDelegate = Reflect.OnInstanceSkipTypeCheck(Instance)
                .ForField("path",  System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .BuildGetValueDelegate(CoerceToPathString);
        }
    }
}
