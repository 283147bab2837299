/*
 * Reads the IsModelSet and Model properties of an ASP.NET Core ModelBindingResult through
 * delegates built by reflection, so no compile-time reference to that type is needed. If the
 * instance is null or cannot be bound, both delegates stay null and the properties fall back to
 * false and null.
 */
using System;
using System.Reflection;
using LanlaTra;
using LanlaTra.Model;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace JalveMex.Assess.DataFlow.Source.Accessors
{
    // Microsoft.AspNetCore.Mvc.ModelBinding.ModelBindingResult object
    //https://github.com/dotnet/aspnetcore/blob/v3.0.3/src/Mvc/Mvc.Core/src/ModelBinding/ModelBindingResult.cs
    public class ModelBindingResultAccessor : IObjectAccessor
    {
        /// <summary>
        /// True only when both delegates were built, which tells a real false or null apart from
        /// the fallback values.
        /// </summary>
        public bool IsFullyBound => Instance != null && _isModelSetDelegate != null && _modelDelegate != null;

        public object Instance { get; set; }

        private readonly Func<bool> _isModelSetDelegate;
        public bool IsModelSet => _isModelSetDelegate?.Invoke() ?? false;

        private readonly Func<object> _modelDelegate;
        public object Model => _modelDelegate?.Invoke();

        public ModelBindingResultAccessor(object instance)
        {
            Instance = instance;

            if (instance == null) { return; }

            var reflectBuilder = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Mvc.ModelBinding.ModelBindingResult");

            if (!reflectBuilder.CanBind) { return; }

            _isModelSetDelegate = reflectBuilder.ForProperty("IsModelSet", BindingFlags.Instance | BindingFlags.Public)
                                                .BuildGetValueDelegate<bool>();

            _modelDelegate = reflectBuilder.ForProperty("Model", BindingFlags.Instance | BindingFlags.Public)
                                           .BuildGetValueDelegate<object>();
        }
    }
}
