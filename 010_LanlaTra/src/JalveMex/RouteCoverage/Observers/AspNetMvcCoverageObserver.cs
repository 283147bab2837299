using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.Instrumentation;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using Microsoft.AspNetCore.Mvc;
using NLog;
using System;
using System.Reflection;

namespace JalveMex.RouteCoverage.Observers
{
    /// <summary>
    /// This observer determines the route, and appends it to RequestActivity.
    /// </summary>
    public class AspNetMvcCoverageObserver : IObserveRoute, IDisposable
    {
        // The generated logger
        private static readonly ILogger Logger = NLogManager.CreateLogger("AspNetMvcCoverageObserver");

        // The context field to retrieve
        private readonly FieldInfo _contextField;

        // The expected ControllerActionInvoker type
        private readonly Type _controllerActionInvokerType;

        // Used to map route to tag or stub
        private readonly IMvcNetCoreRouteMapper _mapper;

        // The request context
        private readonly IRequestContext _requestContext;

        // Only true when a valid route and request is available for attribution
        private bool _enabled;

        // The configuration
        private readonly IConfiguration _config;

        /// <summary>
        /// Instantiates a new instance of AspNetMvcCoverageObserver.  This constructor signature is expected by the CLR.
        /// </summary>
        public AspNetMvcCoverageObserver(
            IConfiguration config,
            IMvcNetCoreRouteMapper mapper,
            IRequestContext requestContext)
        {
            _config = config;
            _mapper = mapper;
            _requestContext = requestContext;

            // Either reflection lookup may yield null; a null field keeps the observer disabled
            // through DetermineEnabled.
            _contextField = RouteCoverageReflectionHelper.GetControllerActionInvokerControllerContextField();
            _controllerActionInvokerType = RouteCoverageReflectionHelper.GetControllerActionInvokerType();
            // This must come after the field lookup, because DetermineEnabled reads _contextField.
            _enabled = DetermineEnabled();
            // The subscription is removed in Dispose; without disposal the config keeps this
            // observer alive.
            _config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Callback that runs when the config changes
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            _enabled = DetermineEnabled();
        }

        /// <summary>
        /// Determines whether or not the this observer is valid
        /// </summary>
        private bool DetermineEnabled()
        {
            return
                _contextField != null &&
                RouteCoverageUtils.IsEnabled(_config);
        }

        /// <summary>
        /// Observes route information when ControllerActionInvoker.InvokeAsync occurs.
        /// After this observation the current request is considered to have route observation complete.
        /// </summary>
        public void ObserveRoute(DataFlowContext context)
        {
            // This flag is rewritten whenever the config changes, so one request can see a
            // different value than the next.
            if (!_enabled)
            {
                return;
            }

            // Redundant but we need to know the type before casting below
            if (context.ThisObject.GetType() != _controllerActionInvokerType)
            {
                return;
            }

            var currentRequestContext = _requestContext.Current;
            var activity = currentRequestContext != null ? currentRequestContext.Activity : null;
            if (activity == null)
            {
                return;
            }

            // A value that is not a ControllerContext becomes null and is ignored.
            var controllerContext = _contextField.GetValue(context.ThisObject) as ControllerContext;
            if (null == controllerContext)
            {
                return;
            }

            activity.SetPlatform("ASP.NET Core MVC");
            var sig = _mapper.GetSignatureForHandlerMethod(controllerContext.ActionDescriptor.MethodInfo);

            // When a request reaches several actions, the last signature observed replaces any
            // earlier one for that request.
            activity.SupplementalData.AddOrUpdate(FindingProperties.ObservedRouteSignature, sig, (k, v) => sig);
            Logger.Trace(() => $"Coverage - Detected route coverage - '{sig}'");
        }

        #region IDisposable
        /// <inheritdoc />
        public void Dispose() => _config.ConfigChanged -= OnConfigChanged;
        #endregion IDisposable
    }
}
