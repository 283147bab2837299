/*
 * Records which Razor Pages handler or page served the current request as route-coverage data on
 * that request's activity. The constructor looks up the page action invoker type and its handler
 * and page fields by reflection, computes an enabled flag and subscribes to configuration changes
 * so the flag is recomputed. Dispose removes that subscription. ObserveRoute returns early unless
 * the observer is enabled, the context object is exactly the invoker type and a request activity
 * exists.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Sensors.Model;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using Microsoft.AspNetCore.Mvc.RazorPages.Infrastructure;
using NLog;

namespace JalveMex.Product.Assess.RouteCoverage.Observers {
    public class RazorPagesCoverageObserver : IObserveRoute, IDisposable {
        private readonly FieldInfo _handlerField;
        private readonly FieldInfo _pageField;
        private readonly Type _pageActionInvokerType;
        private readonly IMvcNetCoreRouteMapper _mapper;
        private readonly LanlaTra.IThreadDataContainer _threadDataContainer;
        private readonly IConfiguration _config;

        private static readonly ILogger Logger = NLogManager.CreateLogger("RazorPagesCoverageObserver");

        /// <summary>
        /// The compiler may treat both reflected fields as non-null once IsEnabled is true, and
        /// DetermineEnabled keeps that promise by returning false when either field is missing.
        /// </summary>
        [MemberNotNullWhen(true, nameof(_handlerField), nameof(_pageField))]
        private bool IsEnabled { get; set; }

        public RazorPagesCoverageObserver(IConfiguration config, IMvcNetCoreRouteMapper mapper, LanlaTra.IThreadDataContainer threadDataContainer) {
            _config = config;
            _mapper = mapper;
            _handlerField = RouteCoverageReflectionHelper.GetPageActionInvokerHandlerField();
            _pageField = RouteCoverageReflectionHelper.GetPageActionInvokerPageField();
            _pageActionInvokerType = RouteCoverageReflectionHelper.GetPageActionInvokerType();
            _threadDataContainer = threadDataContainer;
            IsEnabled = DetermineEnabled();
            _config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Recomputing the flag on every change lets coverage be switched on or off at runtime
        /// without building a new observer.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e) {
            IsEnabled = DetermineEnabled();
        }

        private bool DetermineEnabled() {
            if (_handlerField == null || _pageField == null) {
                return false;
            }
            return RouteCoverageUtils.IsEnabled(_config);
        }

        public void ObserveRoute(DataflowContext context) {
            if (!IsEnabled) {
                return;
            }
            var thisObject = context.ThisObject;
            if (thisObject == null) {
                return;
            }
            // This is an exact type comparison, so subclasses of the invoker are not matched, and
            // if the reflected type is null no object matches.
            var isPageActionInvokerType = (context.ThisObject.GetType() == _pageActionInvokerType);
            if (!isPageActionInvokerType) {
                return;
            }
            var activity = _threadDataContainer.ThreadData.RequestActivity;
            if (activity == null) {
                return;
            }
            var handlerObject = _handlerField.GetValue(context.ThisObject);
            // A selected handler method is mapped through its MethodInfo to a route signature, so
            // each handler of one page gets its own signature.
            if (handlerObject is HandlerMethodDescriptor handler) {
                Logger.Trace(() => $"{handler}, {handler.HttpMethod} {handler.Name}, {handler.MethodInfo}");
                var signature = _mapper.GetSignatureForHandlerMethod(handler.MethodInfo);
                activity.SetPlatform("ASP.NET Core Razor Pages");
                activity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, signature);
                Logger.Trace(() => $"Coverage - Observed {signature}");
            }
            else {
                // With no handler selected, the page instance's full type name becomes the
                // signature instead.
                var pageObject = _pageField.GetValue(context.ThisObject);
                if (pageObject == null) {
                    return;
                }
                var signature = pageObject.GetType().FullName;
                activity.SetPlatform("ASP.NET Core Razor Pages");
                activity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, signature);
                Logger.Trace(() => $"Coverage - Observed {signature}");
            }
        }

        /// <summary>
        /// Detaching releases the configuration's reference to this observer, and IsEnabled no
        /// longer follows configuration changes.
        /// </summary>
        public void Dispose() {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
