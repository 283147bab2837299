/*
 * Gives reflection-based access to the IsModelSet and Model properties of an ASP.NET Core
 * InputFormatterResult, the value an input formatter returns after reading a request body. The
 * delegates are built once in the constructor; when the instance is null or does not bind, they
 * stay null and the properties report false and null.
 */
using System;
using System.Reflection;
using LanlaTra;
using LanlaTra.Model;
using LanlaTra.Reflection;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace JalveMex.Protect.Accessors
{
    public class InputFormatterResultAccessor : IObjectAccessor
    {
        /// <summary>
        /// False whenever either delegate is missing, so a null Model here may mean no binding
        /// rather than no model.
        /// </summary>
        public bool IsFullyBound => Instance != null && _isModelSetDelegate != null && _modelDelegate != null;

        public object Instance { get; set; }

        private readonly Func<bool> _isModelSetDelegate;
        public bool IsModelSet => _isModelSetDelegate?.Invoke() ?? false;

        private readonly Func<object> _modelDelegate;
        public object Model => _modelDelegate?.Invoke();

        public InputFormatterResultAccessor(object instance)
        {
            Instance = instance;

            if (instance == null) { return; }

            var reflectBuilder = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Mvc.Formatters.InputFormatterResult");

            if (!reflectBuilder.CanBind) { return; }

            _isModelSetDelegate = reflectBuilder.ForProperty("IsModelSet", BindingFlags.Instance | BindingFlags.Public)
                                                .BuildGetValueDelegate<bool>();

            _modelDelegate = reflectBuilder.ForProperty("Model", BindingFlags.Instance | BindingFlags.Public)
                                           .BuildGetValueDelegate<object>();
        }
    }
}
