/*
 * Records which Razor Pages route handled the current request, so that route coverage can report
 * it. The constructor uses reflection to look up the page action invoker type and its handler and
 * page fields. It then decides whether the observer is enabled, and it decides again whenever the
 * configuration changes. For each observed invoker, it stores a signature in the request activity:
 * the handler method's signature if a handler was chosen, otherwise the page type's full name.
 */
using System;
using System.Reflection;
using LanlaTra.Instrumentation;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using Microsoft.AspNetCore.Mvc.RazorPages.Infrastructure;
using DalteNo.Logs;
using NLog;
using DalteNo.Configurations;

namespace JalveMex.RouteCoverage.Observers
{
    public class RazorPagesCoverageObserver : IObserveRoute, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("RazorPagesCoverageObserver");

        /// <summary>
        /// These reflection handles read private state of the invoker instance passed to
        /// ObserveRoute, so they can be null if the helper cannot resolve them.
        /// </summary>
        private readonly FieldInfo _handlerField;
        private readonly FieldInfo _pageField;
        private readonly Type _pageActionInvokerType;
        private readonly IMvcNetCoreRouteMapper _mapper;
        private readonly IRequestContext _requestContext;
        /// <summary>
        /// Written by the config-change handler and read on each observation, so coverage can be
        /// switched on or off without rebuilding the observer.
        /// </summary>
        private bool _enabled;
        private readonly IConfiguration _config;

        public RazorPagesCoverageObserver(IConfiguration config, IMvcNetCoreRouteMapper mapper, IRequestContext requestContext)
        {
            _pageActionInvokerType = RouteCoverageReflectionHelper.GetPageActionInvokerType();
            _handlerField = RouteCoverageReflectionHelper.GetPageActionInvokerHandlerField();
            _pageField = RouteCoverageReflectionHelper.GetPageActionInvokerPageField();
            _mapper = mapper;
            _config = config;
            // Must come after _config and both field handles are assigned, because
            // DetermineEnabled reads all three.
            _enabled = DetermineEnabled();
            _config.ConfigChanged += OnConfigChanged;
            _requestContext = requestContext;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            _enabled = DetermineEnabled();
        }

        private bool DetermineEnabled()
        {
            // Without both fields ObserveRoute could not read the invoker, so the observer stays
            // disabled whatever the configuration says.
            if (_handlerField == null || _pageField == null)
            {
                return false;
            }

            return RouteCoverageUtils.IsEnabled(_config);
        }

        public void ObserveRoute(DataFlowContext context)
        {
            // An exact type match is required, so subclasses of the invoker type are ignored.
            if (!_enabled || context.ThisObject.GetType() != _pageActionInvokerType)
            {
                return;
            }
            
            // As of .NET 3.0 preview 5: 
            // May only be needed in .NET Core 3.0. Added due to certain requests erroring
            // after route coverage was finished
            // More about request context issue:
            // https://github.com/aspnet/AspNetCore/issues/9884

            // Check for active request this observation is part of
            RequestData request = _requestContext?.Current;
            RequestActivity activity = request?.Activity;
            // Observations outside an active request activity are dropped, leaving nothing to
            // attach the signature to.
            if (activity == null)
            {
                return;
            }

            object handlerDef = _handlerField.GetValue(context.ThisObject);
            // A selected handler wins over the page type, so a page with handlers reports the
            // specific method that ran.
            if (handlerDef is HandlerMethodDescriptor handler && handler != null)
            {
                Logger.Trace(() => $"{handler}, {handler.HttpMethod} {handler.Name}, {handler.MethodInfo}");
                
                // Has a handler delegated to it
                string sig = _mapper.GetSignatureForHandlerMethod(handler.MethodInfo);
                activity.SetPlatform("ASP.NET Core Razor Pages");
                activity
                    .SupplementalData
                    .AddOrUpdate(FindingProperties.ObservedRouteSignature, sig, (k, v) => sig);
                Logger.Trace(() => "Detected route coverage - " + sig);
                return;
            }

            object pageObj = _pageField.GetValue(context.ThisObject);
            if (pageObj != null)
            {
                // Strictly a page type
                string sig = pageObj.GetType().FullName;
                activity.SetPlatform("ASP.NET Core Razor Pages");
                activity
                    .SupplementalData
                    .AddOrUpdate(FindingProperties.ObservedRouteSignature, sig, (k, v) => sig);
                Logger.Trace(() => "Detected route coverage - " + sig);
            }
        }

        public void Dispose()
        {
            // Unsubscribes so configuration events no longer reach this instance after disposal.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
