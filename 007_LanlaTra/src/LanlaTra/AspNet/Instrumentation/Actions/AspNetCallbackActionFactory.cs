/*
 * Maps a callback rule's name to a newly built AspNet dataflow action. Create compares the name
 * against nine fixed strings, calls the matching factory delegate and returns null for any other
 * name. Each call invokes the delegate again, so whether repeated rules share one action or get
 * separate ones depends on the supplied delegates, not on this class. A string switch compares
 * ordinally and case-sensitively, so "addaspnetformparameter" yields null.
 */
using LanlaTra.AspNet.Product.Assess;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Asmx;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.WCF;
using LanlaTra.AspNet.Platform.MVC;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using System;
using System.Linq;

namespace LanlaTra.AspNet.Instrumentation.Actions
{
    /// <summary>
    /// Creates the AspNet specific callback actions.
    /// </summary>
    public class AspNetCallbackActionFactory
    {
        /// <summary>
        /// Chosen by the value of AddFormParameterCallback.CallBackRuleName. The other eight names
        /// are literals in Create, so changing that constant's value also changes which rule name
        /// selects this delegate.
        /// </summary>
        private readonly Func<AddFormParameterCallback> _addFormParameterCallbackFactory;
        /// <summary>
        /// Invoked for rules named CaptureAspNetPostBody.
        /// </summary>
        private readonly Func<CapturePostBodyCallback> _capturePostBodyCallbackFactory;
        /// <summary>
        /// Invoked for rules named CaptureAspNetCpmHeaders.
        /// </summary>
        private readonly Func<CaptureCpmHeadersCallback> _captureCpmHeadersCallbackFactory;
        /// <summary>
        /// Invoked for rules named ObserveWcfRoute. The field says discover while the rule says
        /// observe, so search by the rule string when tracing it.
        /// </summary>
        private readonly Func<ObserveWcfRouteCallback> _discoverWcfRouteCallbackFactory;
        /// <summary>
        /// Invoked for rules named ObserveAsyncWcfRoute.
        /// </summary>
        private readonly Func<ObserveAsyncWcfRouteCallback> _discoverAsyncWcfRouteCallbackFactory;
        /// <summary>
        /// Invoked for rules named AsmxServiceHandlerBinding.
        /// </summary>
        private readonly Func<AsmxServiceHandlerBindingCallbackAction> _asmxServiceHandlerBindingCallbackActionFactory;
        /// <summary>
        /// Invoked for rules named AsmxRestHandlerBinding.
        /// </summary>
        private readonly Func<AsmxRestHandlerBindingCallbackAction> _asmxRestHandlerBindingCallbackActionFactory;
        /// <summary>
        /// Invoked for rules named DiscoverWcfRoutesInAspnetServiceHost. That name matches the
        /// produced type, not this field's name.
        /// </summary>
        private readonly Func<DiscoverWcfRoutesInAspnetServiceHost> _createWcfServiceHostCallbackFactory;
        /// <summary>
        /// Invoked for rules named MvcControllerActionBinding.
        /// </summary>
        private readonly Func<MvcControllerActionBindingCallbackAction> _mvcControllerActionBindingCallbackFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="AspNetCallbackActionFactory"/> class.
        /// </summary>
        /// <param name="addFormParameterCallbackFactory"><see cref="AddFormParameterCallback"/>.</param>
        /// <param name="capturePostBodyCallbackFactory"><see cref="CapturePostBodyCallback"/>.</param>
        /// <param name="captureCpmHeadersCallbackFactory"><see cref="CaptureCpmHeadersCallback"/>.</param>
        /// <param name="discoverWcfRouteCallbackFactory"><see cref="ObserveWcfRouteCallback"/>.</param>
        /// <param name="discoverAsyncWcfRouteCallbackFactory"><see cref="ObserveAsyncWcfRouteCallback"/>.</param>
        /// <param name="asmxServiceHandlerBindingCallbackActionFactory"><see cref="AsmxServiceHandlerBindingCallbackAction"/>.</param>
        /// <param name="asmxRestHandlerBindingCallbackActionFactory"><see cref="AsmxRestHandlerBindingCallbackAction"/>.</param>
        /// <param name="createWcfServiceHostCallbackFactory"><see cref="DiscoverWcfRoutesInAspnetServiceHost"/>.</param>
        /// <param name="mvcControllerActionBindingCallbackFactory"><see cref="MvcControllerActionBindingCallbackAction"/>.</param>
        public AspNetCallbackActionFactory(
            Func<AddFormParameterCallback> addFormParameterCallbackFactory,
            Func<CapturePostBodyCallback> capturePostBodyCallbackFactory,
            Func<CaptureCpmHeadersCallback> captureCpmHeadersCallbackFactory,
            Func<ObserveWcfRouteCallback> discoverWcfRouteCallbackFactory,
            Func<ObserveAsyncWcfRouteCallback> discoverAsyncWcfRouteCallbackFactory,
            Func<AsmxServiceHandlerBindingCallbackAction> asmxServiceHandlerBindingCallbackActionFactory,
            Func<AsmxRestHandlerBindingCallbackAction> asmxRestHandlerBindingCallbackActionFactory,
            Func<DiscoverWcfRoutesInAspnetServiceHost> createWcfServiceHostCallbackFactory,
            Func<MvcControllerActionBindingCallbackAction> mvcControllerActionBindingCallbackFactory)
        {
            // The delegates are stored without null checks. A null delegate fails with a
            // NullReferenceException only when Create is asked for its rule name, not at
            // construction.
            _addFormParameterCallbackFactory = addFormParameterCallbackFactory;
            _capturePostBodyCallbackFactory = capturePostBodyCallbackFactory;
            _captureCpmHeadersCallbackFactory = captureCpmHeadersCallbackFactory;
            _discoverWcfRouteCallbackFactory = discoverWcfRouteCallbackFactory;
            _discoverAsyncWcfRouteCallbackFactory = discoverAsyncWcfRouteCallbackFactory;
            _asmxServiceHandlerBindingCallbackActionFactory = asmxServiceHandlerBindingCallbackActionFactory;
            _asmxRestHandlerBindingCallbackActionFactory = asmxRestHandlerBindingCallbackActionFactory;
            _createWcfServiceHostCallbackFactory = createWcfServiceHostCallbackFactory;
            _mvcControllerActionBindingCallbackFactory = mvcControllerActionBindingCallbackFactory;
        }

        /// <summary>
        /// Factory method to create an action from the given callback rule.
        /// </summary>
        public IDataflowAction Create(CallbackMethodRule callbackRule)
        {
            // switch on callback name
            return callbackRule.Name switch
            {
                AddFormParameterCallback.CallBackRuleName => _addFormParameterCallbackFactory(),
                "CaptureAspNetPostBody" => _capturePostBodyCallbackFactory(),
                "CaptureAspNetCpmHeaders" => _captureCpmHeadersCallbackFactory(),
                "ObserveWcfRoute" => _discoverWcfRouteCallbackFactory(),
                "ObserveAsyncWcfRoute" => _discoverAsyncWcfRouteCallbackFactory(),
                "AsmxServiceHandlerBinding" => _asmxServiceHandlerBindingCallbackActionFactory(),
                "AsmxRestHandlerBinding" => _asmxRestHandlerBindingCallbackActionFactory(),
                "DiscoverWcfRoutesInAspnetServiceHost" => _createWcfServiceHostCallbackFactory(),
                "MvcControllerActionBinding" => _mvcControllerActionBindingCallbackFactory(),
                _ => null,
            };
        }
    }
}
