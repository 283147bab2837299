/*
 * Records which MVC controller action handled the current request by reading the controller
 * context out of an intercepted controller action invoker. The constructor resolves the invoker
 * type and its private context field through RouteCoverageReflectionHelper, subscribes to
 * configuration changes and computes the enabled flag, which every later config change recomputes.
 * ObserveRoute goes on only when enabled, outside Azure Functions, when the observed object is
 * exactly the invoker type and when the thread has a request activity. It then maps the action's
 * MethodInfo to a signature and stores it on that activity. Dispose removes the config
 * subscription.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Sensors.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using NLog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using DalteNo.Utilities;
using LanlaTra.Model.Http;
using LanlaTra.Instrumentation;

namespace JalveMex.Product.Assess.RouteCoverage.Observers
{
    public class AspNetMvcCoverageObserver : IObserveRoute, IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AspNetMvcCoverageObserver));

        private readonly FieldInfo? _contextField;
        private readonly Type? _controllerActionInvokerType;
        private readonly IMvcNetCoreRouteMapper _mapper;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IConfiguration _config;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        /// <summary>
        /// The attribute lets the compiler treat _contextField as non-null once IsEnabled is true,
        /// which is why ObserveRoute reads the field without its own check; DetermineEnabled keeps
        /// this true by returning false whenever the field is null.
        /// </summary>
        [MemberNotNullWhen(true, nameof(_contextField))]
        private bool IsEnabled { get; set; }

        public AspNetMvcCoverageObserver(IConfiguration config, IMvcNetCoreRouteMapper mapper, IThreadDataContainer threadDataContainer, IAzureFunctionsEnvironment azureFunctionsEnvironment)
        {
            _mapper = mapper;
            _contextField = RouteCoverageReflectionHelper.GetControllerActionInvokerControllerContextField();
            _controllerActionInvokerType = RouteCoverageReflectionHelper.GetControllerActionInvokerType();
            _threadDataContainer = threadDataContainer;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
            _config = config;

            // The handler is attached before the first evaluation so later changes are seen;
            // Dispose must detach it, or the configuration keeps this observer reachable and keeps
            // calling it.
            _config.ConfigChanged += OnConfigChanged;
            IsEnabled = DetermineEnabled();
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            IsEnabled = DetermineEnabled();
        }

        private bool DetermineEnabled()
        {
            return _contextField != null && LanlaTra.Product.Assess.RouteCoverage.RouteCoverageUtils.IsEnabled(_config);
        }

        public void ObserveRoute(DataflowContext context)
        {
            // The type test is an exact match, so an object of a subclass of the invoker is
            // ignored.
            if (!IsEnabled ||
                context.ThisObject == null ||
                context.ThisObject.GetType() != _controllerActionInvokerType ||
                _azureFunctionsEnvironment.IsAzureFunctions)
            {
                return;
            }

            // Without a request activity there is nothing on this thread to attach the signature
            // to.
            var activity = _threadDataContainer.ThreadData.RequestActivity;

            if (activity == null)
            {
                return;
            }

            // The pattern match also skips the case where the field holds null or an object that
            // is not a ControllerContext.
            if (_contextField.GetValue(context.ThisObject) is ControllerContext controllerContext)
            {
                string sig = _mapper.GetSignatureForHandlerMethod(controllerContext.ActionDescriptor.MethodInfo);
                activity.SetPlatform("ASP.NET Core MVC");
                activity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, sig);
                Logger.Trace(() => $"Coverage - Observed '{sig}'");
            }
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
