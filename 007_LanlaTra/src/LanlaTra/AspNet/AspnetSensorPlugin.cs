/*
 * Connects instrumentation points inside ASP.NET and WCF code to managed callbacks. Initialize
 * registers each callback with the delegate helper under a fixed name, and the instrumented code
 * later invokes it with one state object or with no argument. The form-collection and
 * render-control callbacks come in enter/leave pairs: the enter callback sets a supplemental-data
 * key on the current request activity and the leave callback removes it. Every callback does its
 * work inside an assess scope opened with true, which is disposed whether the callback returns or
 * throws. The constructor also uses reflection and emitted IL to build a delegate that reads the
 * HttpContext from System.Web's internal ThreadContext.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Web;
using System.Web.UI;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.AspNet.Framework;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.AspNet.Product.Assess.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Startup.Platform;
using NLog;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// ASP.NET sensor plugin class. Takes responsibility for instrumenting
    /// points inside MSFT code.
    /// </summary>
    public partial class AspnetSensorPlugin : ISensorPlugin
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AspnetSensorPlugin");
        private readonly IConfiguration _config;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly SensorsInitState _sensorsInitState;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IThreadDataContainer _threadDataContainer;
        /// <summary>
        /// Built once in the constructor, and null when any of the reflection lookups in
        /// CreateHttpContextDelegate fails.
        /// </summary>
        private readonly GetHttpContextDel _getHttpContextFromThreadContext;
        private readonly IRequestDataManager _requestDataManager;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly DeterminePostBackSkipManager _determinePostBackSkipManager;

        public AspnetSensorPlugin(IConfiguration config,
                                  IAssessScopeHelper assessScopeHelper,
                                  IThreadDataContainer threadDataContainer,
                                  SensorsInitState sensorsInitState,
                                  IDelegateHelper delegateHelper,
                                  IRequestDataManager requestDataManager,
                                  ISensorsEnvironment sensorsEnvironment,
                                  DeterminePostBackSkipManager determinePostBackSkipManager)
        {
            _config = config;
            _assessScopeHelper = assessScopeHelper;
            _sensorsInitState = sensorsInitState;
            _getHttpContextFromThreadContext = CreateHttpContextDelegate();
            _delegateHelper = delegateHelper;
            _threadDataContainer = threadDataContainer;
            _sensorsEnvironment = sensorsEnvironment;
            _requestDataManager = requestDataManager;
            _determinePostBackSkipManager = determinePostBackSkipManager;
        }

        public void Initialize()
        {
            // When this flag is set, Initialize returns before registering any of the eight
            // delegates.
            if (_config.GetBoolValue("agent.dotnet.secret.is_unit_test_context"))
            {
                return;
            }

            Logger.Trace(() => $"Initialize: Initializing AspnetPluginCommon for application {_sensorsEnvironment.AppInfo.AppName}");
            try
            {
                // Each callback is registered under a fixed name. The six single-object callbacks
                // pass true as the third argument, while the skip pair uses the bool-returning and
                // void variants because those hooks receive no state.
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("AspnetEnterFillingFormCollectionDelegate", EnterFillingFormCollection_Callback, true);
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("AspnetLeaveFillingFormCollectionDelegate", LeaveFillingFormCollection_Callback, true);
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("AspnetRenderControlEnterDelegate", RenderControlEnter_Callback, true);
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("AspnetRenderControlLeaveDelegate", RenderControlLeave_Callback, true);
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("AspnetAssociateWithCurrentThreadDelegate", AssociateWithCurrentThread_Callback, true);
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("AspnetWcfProcessMessageDelegate", WcfProcessMessage_Callback, true);
                _delegateHelper.CreateAndPopulateGetBoolDelegate("StartAnalysisSkipDelegate", TrySkipAnalysisForDeterminePostBackMode_Callback);
                _delegateHelper.CreateAndPopulateVoidDelegate("StopAnalysisSkipDelegate", ResumeAnalysisForDeterminePostBackMode_Callback);
            }
            catch (InvalidCastException e)
            {
                // Logged and rethrown so the failure reaches the caller of Initialize; any
                // delegates registered before the failing call stay registered.
                Logger.Error(e, "Initialize: Could not set ASP.NET delegate fields.  Application will not be analyzed.");
                throw;
            }
            catch (NullReferenceException e)
            {
                Logger.Error(e, "Initialize: Could not set ASP.NET delegate fields.  Application will not be analyzed.");
                throw;
            }
        }

        /// <summary>
        /// Signature of the emitted method, which takes the ThreadContext typed as object because
        /// that type cannot be named at compile time.
        /// </summary>
        private delegate HttpContext GetHttpContextDel(Object threadContext);

        private GetHttpContextDel CreateHttpContextDelegate()
        {
            // HttpContext.Current is determined from ThreadContext.HttpContext,
            // but IIS 8+ (.NET 4.5?) doesn't allow access to ThreadContext outside
            // of certain .NET namespaces.
            // So we look at System.Web's assembly and uses reflection to find
            // the ThreadContext type along with its get_HttpContext method.
            //			http://referencesource.microsoft.com/#system.web/ThreadContext.cs,ddec37af49e158d2
            //			http://referencesource.microsoft.com/#System.Web/HttpContext.cs,2f7a48dec23e23a9

            Type threadContextType = typeof(HttpApplication).Assembly.GetType("System.Web.ThreadContext");
            // This lookup and each one after it log a warning and return null instead of throwing,
            // so constructing the plugin still succeeds.
            if (threadContextType == null)
            {
                Logger.Warn("CreateHttpContextDelegate: System.Web.ThreadContext type not found.");
                return null;
            }

            // HttpContext is a non-public instance property, so the default public binding flags
            // would not find it.
            PropertyInfo httpContextProp = threadContextType.GetProperty("HttpContext",
                                                                         BindingFlags.Instance | BindingFlags.NonPublic);
            if (httpContextProp == null)
            {
                Logger.Warn("CreateHttpContextDelegate: System.Web.ThreadContext.HttpContext property not found.");
                return null;
            }

            MethodInfo getmethod = httpContextProp.GetGetMethod(nonPublic: true);
            if (getmethod == null)
            {
                Logger.Warn("CreateHttpContextDelegate: System.Web.ThreadContext.get_HttpContext method not found.");
                return null;
            }

            // Basically the same as:
            //
            // HttpContext GetHttpContext(Object threadContext)
            // {
            //     return ((ThreadContext)threadContext).HttpContext;
            // }

            DynamicMethod method = new DynamicMethod(name: "GetHttpContextFromThreadContext",
                                                     returnType: typeof(HttpContext),
                                                     parameterTypes: new Type[] { typeof(Object) },
                                                     owner: threadContextType);

            // Making threadContextType the owner of the dynamic method lets its IL call that
            // type's non-public getter.
            ILGenerator ilGen = method.GetILGenerator();

            ilGen.Emit(OpCodes.Ldarg_0);
            // Castclass throws InvalidCastException when the argument is not a ThreadContext, so
            // callers must pass the real ThreadContext instance.
            ilGen.Emit(OpCodes.Castclass, threadContextType);
            ilGen.Emit(OpCodes.Call, getmethod);
            ilGen.Emit(OpCodes.Ret);

            return (GetHttpContextDel)method.CreateDelegate(typeof(GetHttpContextDel));
        }

        /// <summary>
        /// Sets the FillingFormCollection supplemental value to "1" on the request activity, where
        /// it stays until LeaveFillingFormCollection_Callback removes it.
        /// </summary>
        private void EnterFillingFormCollection_Callback(object state)
        {
            // State that is not an HttpRequest, including null, is ignored before any scope is
            // opened.
            if (!(state is HttpRequest httpRequest))
            {
                return;
            }

            // Unlike the render-control callbacks, both form-collection callbacks do nothing for
            // an ignored application.
            if (_sensorsInitState.ShouldIgnoreApplication)
            {
                return;
            }

            using (_assessScopeHelper.StartScope(true))
            {
                try
                {
                    // The same HttpRequest backs both the wrapper's raw request and its
                    // HttpRequestWrapper abstraction.
                    var wrapper = new RequestWrapper(httpRequest, new HttpRequestWrapper(httpRequest));
                    // The manager may create the request data for this thread here. The flag is
                    // set only when the manager reports success and returns a non-null context,
                    // and even then the activity may be null, hence the null-conditional call.
                    if (_requestDataManager.GetOrCreateRequestDataForThread(httpRequest, wrapper, out var threadContext)
                        && threadContext != null)
                    {
                        threadContext.RequestActivity?.AddOrUpdateSupplementalData(SupplementalDataConstants.FillingFormCollection, "1");
                    }
                }
                catch (HttpRequestValidationException e)
                {
                    // Request validation errors are logged at debug level and rethrown unchanged,
                    // so ASP.NET still receives them; the using block disposes the scope as the
                    // exception leaves.
                    Logger.Debug($"Input validation exception in {nameof(EnterFillingFormCollection_Callback)} - {e}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Reverses EnterFillingFormCollection_Callback. Unlike the enter path, it reads the
        /// activity from the thread data container rather than the request data manager, and reads
        /// it before opening the scope.
        /// </summary>
        private void LeaveFillingFormCollection_Callback(object state)
        {
            if (_sensorsInitState.ShouldIgnoreApplication)
            {
                return;
            }

            var requestActivity = _threadDataContainer.ThreadData.RequestActivity;
            if (requestActivity == null)
            {
                return;
            }

            using (_assessScopeHelper.StartScope(true))
            {
                requestActivity.RemoveSupplementalData(SupplementalDataConstants.FillingFormCollection);
            }
        }

        /// <summary>
        /// Records the ID of the control about to render as ControlId supplemental data, which
        /// RenderControlLeave_Callback later removes.
        /// </summary>
        private void RenderControlEnter_Callback(object state)
        {
            // The pattern variable holds the Control itself, and its ID property is the value
            // stored.
            if (!(state is Control controlId))
            {
                return;
            }

            using (_assessScopeHelper.StartScope(true))
            {
                var requestActivity = _threadDataContainer.ThreadData.RequestActivity;
                // Returning here leaves the using block, so the scope is still disposed.
                if (requestActivity == null)
                {
                    return;
                }

                requestActivity.AddOrUpdateSupplementalData(SupplementalDataConstants.ControlId, controlId.ID);
            }
        }

        private void RenderControlLeave_Callback(object state)
        {
            using (_assessScopeHelper.StartScope(true))
            {
                // As with the enter callback, no state is inspected, and a missing activity simply
                // ends the call after the scope is disposed.
                var requestActivity = _threadDataContainer.ThreadData.RequestActivity;
                if (requestActivity == null)
                {
                    return;
                }

                requestActivity.RemoveSupplementalData(SupplementalDataConstants.ControlId);
            }
        }

        /// <summary>
        /// Callback method that determines whether to skip analyzing the request.
        /// </summary>
        /// <returns>True/False value if the request should not be analyzed.</returns>
        private bool TrySkipAnalysisForDeterminePostBackMode_Callback()
        {
            // The manager's answer is returned from inside the using block, so the scope is
            // disposed before the caller sees the result.
            using (_assessScopeHelper.StartScope(true))
            {
                return _determinePostBackSkipManager.TrySkipAnalysisForDeterminePostBackMode();
            }
        }

        /// <summary>
        /// Callback method that informs the TS to resume sending data out of the agent
        /// </summary>
        private void ResumeAnalysisForDeterminePostBackMode_Callback()
        {
            // Passes the resume call to the same manager that made the skip decision, inside its
            // own assess scope.
            using (_assessScopeHelper.StartScope(true))
            {
                _determinePostBackSkipManager.ResumeAnalysisForDeterminePostBackMode();
            }
        }
    }
}
