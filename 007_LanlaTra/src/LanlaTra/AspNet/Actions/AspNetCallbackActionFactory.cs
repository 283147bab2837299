/*
 * Maps a callback rule to the data-flow action that should handle it. The constructor stores one
 * delegate per supported action type, and Create compares CallbackMethodRule.Name against each
 * action's name constant and invokes the matching delegate. Nothing is built until Create runs, so
 * each call gets whatever that delegate produces at that moment. A name that matches no case
 * yields null, so callers must handle a missing action.
 */
using LanlaTra.AspNet.Model.Http;
using LanlaTra.AspNet.Platform.Asmx;
using LanlaTra.AspNet.Platform.MVC;
using LanlaTra.AspNet.Platform.WCF;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using System;

namespace LanlaTra.AspNet.Actions
{
    public class AspNetCallbackActionFactory
    {
        /// <summary>
        /// Every field holds a delegate rather than an action, which defers building the action
        /// until its rule is requested.
        /// </summary>
        private readonly Func<AddFormParameterCallback> _addFormParameterCallbackFactory;

        private readonly Func<CapturePostBodyCallback> _capturePostBodyCallbackFactory;

        private readonly Func<CaptureCpmHeadersCallback> _captureCpmHeadersCallbackFactory;

        /// <summary>
        /// This delegate builds ObserveWcfRouteCallback, not a type named for "discover".
        /// </summary>
        private readonly Func<ObserveWcfRouteCallback> _discoverWcfRouteCallbackFactory;

        private readonly Func<ObserveAsyncWcfRouteCallback> _discoverAsyncWcfRouteCallbackFactory;

        private readonly Func<AsmxServiceHandlerBindingCallbackAction> _asmxServiceHandlerBindingCallbackActionFactory;

        private readonly Func<AsmxRestHandlerBindingCallbackAction> _asmxRestHandlerBindingCallbackActionFactory;

        /// <summary>
        /// This delegate builds DiscoverWcfRoutesInAspnetServiceHost; go by its type, not the field
        /// name.
        /// </summary>
        private readonly Func<DiscoverWcfRoutesInAspnetServiceHost> _createWcfServiceHostCallbackFactory;

        private readonly Func<MvcControllerActionBindingCallbackAction> _mvcControllerActionBindingCallbackFactory;

        /// <summary>
        /// No argument is checked here, so a null delegate only throws a NullReferenceException
        /// when Create reaches its case.
        /// </summary>
        public AspNetCallbackActionFactory(
            Func<AddFormParameterCallback> addFormParameterCallbackFactory,
            Func<CapturePostBodyCallback> capturePostBodyCallbackFactory,
            Func<CaptureCpmHeadersCallback> captureCpmHeadersCallbackFactory,
            Func<ObserveWcfRouteCallback> discoverWcfRouteCallbackFactory,
            Func<ObserveAsyncWcfRouteCallback> discoverAsyncWcfRouteCallbackFactory,
            Func<AsmxServiceHandlerBindingCallbackAction> asmxServiceHandlerBindingCallbackActionFactory,
            Func<AsmxRestHandlerBindingCallbackAction> asmxRestHandlerBindingCallbackActionFactory,
            Func<DiscoverWcfRoutesInAspnetServiceHost> createWcfServiceHostCallbackFactory,
            Func<MvcControllerActionBindingCallbackAction> mvcControllerActionBindingCallbackFactory
        )
        {
            this._addFormParameterCallbackFactory = addFormParameterCallbackFactory;
            this._capturePostBodyCallbackFactory = capturePostBodyCallbackFactory;
            this._captureCpmHeadersCallbackFactory = captureCpmHeadersCallbackFactory;
            this._discoverWcfRouteCallbackFactory = discoverWcfRouteCallbackFactory;
            this._discoverAsyncWcfRouteCallbackFactory = discoverAsyncWcfRouteCallbackFactory;
            this._asmxServiceHandlerBindingCallbackActionFactory = asmxServiceHandlerBindingCallbackActionFactory;
            this._asmxRestHandlerBindingCallbackActionFactory = asmxRestHandlerBindingCallbackActionFactory;
            this._createWcfServiceHostCallbackFactory = createWcfServiceHostCallbackFactory;
            this._mvcControllerActionBindingCallbackFactory = mvcControllerActionBindingCallbackFactory;
        }

        public IDataFlowAction Create(CallbackMethodRule callbackRule)
        {
            // A switch on a string compares ordinally and with case, so "captureaspnetpostbody"
            // would not match "CaptureAspNetPostBody". A null Name falls through to default.
            switch (callbackRule.Name)
            {
                case AddFormParameterCallback.CallBackRuleName:
                    return this._addFormParameterCallbackFactory();
                case CapturePostBodyCallback.CallBackRuleName:
                    return this._capturePostBodyCallbackFactory();
                case CaptureCpmHeadersCallback.CallBackRuleName:
                    return this._captureCpmHeadersCallbackFactory();
                case Platform.WCF.ObserveWcfRouteCallback.CallBackRuleName:
                    return this._discoverWcfRouteCallbackFactory();
                case ObserveAsyncWcfRouteCallback.CallBackRuleName:
                    return this._discoverAsyncWcfRouteCallbackFactory();
                // These three types and DiscoverWcfRoutesInAspnetServiceHost expose their rule
                // name as Name rather than CallBackRuleName. Either way it must be a compile-time
                // constant to serve as a case label.
                case AsmxServiceHandlerBindingCallbackAction.Name:
                    return this._asmxServiceHandlerBindingCallbackActionFactory();
                case AsmxRestHandlerBindingCallbackAction.Name:
                    return this._asmxRestHandlerBindingCallbackActionFactory();
                case DiscoverWcfRoutesInAspnetServiceHost.Name:
                    return this._createWcfServiceHostCallbackFactory();
                case MvcControllerActionBindingCallbackAction.Name:
                    return this._mvcControllerActionBindingCallbackFactory();
                // Unrecognised rule names are not an error here; the null return tells the caller
                // this factory has no action for the rule.
                default:
                    return null;
            }
        }
    }
}
