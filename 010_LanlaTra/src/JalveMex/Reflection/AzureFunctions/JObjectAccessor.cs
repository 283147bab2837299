/*
 * Wraps a runtime Newtonsoft.Json JObject so a value can be looked up by key through a reflection
 * delegate, without a compile-time reference to that library.
 */
using System;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.AzureFunctions
{
    public class JObjectAccessor : IObjectAccessor
    {
        private readonly Func<string[], object> _getValueMethodDelegate;

        public bool IsFullyBound => Instance != null && _getValueMethodDelegate != null;
        public object Instance { get; set; }

        /// <summary>
        /// The key is packed into a one-element array to match the delegate's parameter list, and
        /// an unbound accessor returns null.
        /// </summary>
        public object GetValue(string key) => _getValueMethodDelegate?.Invoke(new string[] {key});

        public JObjectAccessor(object instance)
        {
            Instance = instance;

            var builder = Reflect.OnInstance(Instance, "Newtonsoft.Json.Linq.JObject");
            if (builder.CanBind)
            {
                _getValueMethodDelegate = builder.ForMethod("GetValue", new[] {typeof(string)})
                    .BuildDelegateWithParameters<object>();
            }
        }
    }
}
