/*
 * Recovers the middleware type and arguments from a Func<RequestDelegate, RequestDelegate> factory
 * by reflecting over the delegate's Target, the object that captured them. Two static helpers each
 * try candidate field names in turn and return the first getter that binds. The constructor keeps
 * the getters only if both helpers succeed, so Type and Args are either both available or both
 * null.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Reflection
{
    public class MiddlewareAccessor : IMiddlewareAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                // Instance is not checked because getters are kept only after a non-null Target
                // was found.
                return _getMiddlewareTypeDelegate != null &&
                       _getMiddlewareArgsDelegate != null;
            }
        }

        public object Instance { get; set; }

        public Type Type
        {
            get
            {
                if (_getMiddlewareTypeDelegate == null)
                {
                    return null;
                }
                return _getMiddlewareTypeDelegate();
            }
        }

        public object[] Args
        {
            get
            {
                if (_getMiddlewareArgsDelegate == null)
                {
                    return null;
                }
                return _getMiddlewareArgsDelegate();
            }
        }

        public MiddlewareAccessor(object instance)
        {
            // A delegate to a static method has no Target to inspect, and any other object is not
            // this delegate type, so the accessor stays unbound with Instance null.
            if (!(instance is Func<RequestDelegate, RequestDelegate> func) ||
                func.Target == null)
            {
                return;
            }

            Instance = func.Target;

            Func<Type> getMiddlewareTypeDelegate = null;
            Func<object[]> getMiddlewareArgsDelegate = null;

            getMiddlewareTypeDelegate = CreateGetMiddlewareTypeDelegate(Instance);
            getMiddlewareArgsDelegate = CreateGetMiddlewareArgsDelegate(Instance);

            // Storing both or neither means a middleware whose type is known but whose arguments
            // are not is treated as unbound.
            if (getMiddlewareTypeDelegate != null &&
                getMiddlewareArgsDelegate != null)
            {
                _getMiddlewareTypeDelegate = getMiddlewareTypeDelegate;
                _getMiddlewareArgsDelegate = getMiddlewareArgsDelegate;
            }
        }

        /// <summary>
        /// Tries the field name without a leading underscore first, then with one; if neither holds
        /// the type, it falls back to a stored MethodInfo and uses its declaring type.
        /// </summary>
        private static Func<Type> CreateGetMiddlewareTypeDelegate(object instance)
        {
            Func<Type> getMiddlewareTypeDelegate = Reflect.OnInstanceSkipTypeCheck(instance)
                                                          .ForField("middleware", BindingFlags.Instance | BindingFlags.Public)
                                                          .BuildGetValueDelegate<Type>();
            if (getMiddlewareTypeDelegate == null)
            {
                getMiddlewareTypeDelegate = Reflect.OnInstanceSkipTypeCheck(instance)
                                                   .ForField("_middleware", BindingFlags.Instance | BindingFlags.NonPublic)
                                                   .BuildGetValueDelegate<Type>();
            }

            if (getMiddlewareTypeDelegate == null)
            {
                var invokeMethod = Reflect.OnInstanceSkipTypeCheck(instance)
                                          .ForField("invokeMethod", BindingFlags.Instance | BindingFlags.Public)
                                          .BuildGetValueDelegate<MethodInfo>();
                if (invokeMethod == null)
                {
                    invokeMethod = Reflect.OnInstanceSkipTypeCheck(instance)
                                          .ForField("_invokeMethod", BindingFlags.Instance | BindingFlags.Public)
                                          .BuildGetValueDelegate<MethodInfo>();
                }
                if (invokeMethod != null)
                {
                    // This getter reads the MethodInfo on every call and returns null if it is
                    // null at that time.
                    getMiddlewareTypeDelegate = () => invokeMethod()?.DeclaringType;
                }
            }
            return getMiddlewareTypeDelegate;
        }

        /// <summary>
        /// Same plain-then-underscored lookup as for the type, with no further fallback, so a
        /// target lacking both fields leaves the args getter null.
        /// </summary>
        private static Func<object[]> CreateGetMiddlewareArgsDelegate(object instance)
        {
            Func<object[]> getMiddlewareArgsDelegate = Reflect.OnInstanceSkipTypeCheck(instance)
                                                          .ForField("args", BindingFlags.Instance | BindingFlags.Public)
                                                          .BuildGetValueDelegate<object[]>();
            if (getMiddlewareArgsDelegate == null)
            {
                getMiddlewareArgsDelegate = Reflect.OnInstanceSkipTypeCheck(instance)
                                                   .ForField("_args", BindingFlags.Instance | BindingFlags.NonPublic)
                                                   .BuildGetValueDelegate<object[]>();
            }

            return getMiddlewareArgsDelegate;
        }

        private readonly Func<Type> _getMiddlewareTypeDelegate;
        private readonly Func<object[]> _getMiddlewareArgsDelegate;
    }
}
