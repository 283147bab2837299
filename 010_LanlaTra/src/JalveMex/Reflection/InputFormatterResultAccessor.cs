/*
 * Reads the IsModelSet flag and the Model of an MVC input formatter result, through getters bound
 * by reflection when constructed. A null instance, or one that fails to bind, leaves both getters
 * null, so IsModelSet reads false and Model reads null.
 */
using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    public class InputFormatterResultAccessor : IObjectAccessor
    {
        public bool IsFullyBound
        {
            get
            {
                return Instance != null &&
                       _isModelSetDelegate != null &&
                       _modelDelegate != null;
            }
        }

        public object Instance { get; set; }

        public bool IsModelSet
        {
            get
            {
                // Returning false when unbound means callers cannot tell a failed binding from a
                // result without a model; IsFullyBound separates the two.
                if (_isModelSetDelegate == null)
                {
                    return false;
                }
                return _isModelSetDelegate();
            }
        }

        public object Model
        {
            get
            {
                if (_modelDelegate == null)
                {
                    return null;
                }
                return _modelDelegate();
            }
        }

        public InputFormatterResultAccessor(object instance)
        {
            Instance = instance;
            if (instance != null)
            {
                var accessor = Reflect.OnInstance(instance, $"Microsoft.AspNetCore.Mvc.Formatters.InputFormatterResult");
                // Returning here keeps Instance set while both getters stay null.
                if (!accessor.CanBind)
                {
                    return;
                }

                _isModelSetDelegate = accessor
                                      .ForProperty("IsModelSet", BindingFlags.Instance | BindingFlags.Public)
                                      .BuildGetValueDelegate<bool>();
                // Model is read as object because the model type varies per request and is not
                // known to this accessor.
                _modelDelegate = accessor
                                 .ForProperty("Model", BindingFlags.Instance | BindingFlags.Public)
                                 .BuildGetValueDelegate<object>();
            }
        }

        private readonly Func<bool> _isModelSetDelegate;
        private readonly Func<object> _modelDelegate;
    }
}
