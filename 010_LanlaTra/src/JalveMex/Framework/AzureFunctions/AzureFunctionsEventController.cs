/*
 * Attaches security analysis to Azure Functions invocations triggered by Service Bus. At startup,
 * Initialize registers FunctionInvokerCreateCallback through the delegate helper. For each
 * function whose entry point has a Service Bus trigger, that callback asks the invoker factory for
 * a wrapper that calls RequestStart before the function and RequestEnd after it. RequestStart
 * builds request data from the trigger message, places a ThreadData in the container, and opens
 * per-invocation scopes held in async locals. RequestEnd reports the request end, records event
 * counts and disposes those scopes. Configuration changes can switch analysis, protect and route
 * coverage on or off while the controller is running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Assess.Reporting.Conversion;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.Sensors.Model;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Startup.Platform;
using LanlaTra.Telemetry.Assess;
using JalveMex.Product.Assess;
using Telrario.TeamServer;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Analysis, protect and route coverage are controlled by three flags. The constructor sets
    /// them and OnConfigChanged updates them. Every public entry point checks _shouldAnalyze first.
    /// </summary>
    public class AzureFunctionsEventController : IAzureFunctionsEventController, ISensorPlugin, IDisposable
    {

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AzureFunctionsEventController));

        private readonly IConfiguration _configuration;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;
        private readonly IInvokedEntryPointFactory _invokedEntryPointFactory;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IApplicationActivityTracker _activityTracker;
        private readonly IFunctionInvokerFactory _functionInvokerFactory;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IPropagatorScope _propagatorScope;
        private readonly IEntryPointToUriMapper _entryPointToUriMapper;
        private readonly ISourceProcessor _sourceProcessor;
        private readonly RequestAnalysisScopeHelper _requestAnalysisScopeHelper;
        private readonly IProtectManager _protectManager;
        private readonly IEventLimitTracker _eventLimitTracker;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITestUtilityVulnerabilityHelper _testUtilityVulnerabilityHelper;
        private readonly LoggingScopeManager _loggingScopeManager;
        private readonly IEntryPointFinder _entryPointFinder;
        private readonly IProtectContextFactory _protectContextFactory;
        private readonly ITraceMapFactory _traceMapFactory;

        /// <summary>
        /// Holds the assess request scope opened by RequestStart, so that RequestEnd in the same
        /// async flow can dispose it. RequestStart is not an async method, so a value it sets
        /// remains visible to the caller that awaits the function and then calls RequestEnd.
        /// </summary>
        private readonly AsyncLocal<IDisposable> _invocationRequestScope = new AsyncLocal<IDisposable>();
        /// <summary>
        /// Records whether this invocation's RequestStart got as far as storing ThreadData.
        /// RequestStart resets it to false, and StartTriggeredRequest sets it to true only after
        /// the container has been assigned.
        /// </summary>
        private readonly AsyncLocal<bool> _invocationSetThreadData = new AsyncLocal<bool>();
        /// <summary>
        /// These flags are written by the constructor and by OnConfigChanged, and read on every
        /// invocation without locking.
        /// </summary>
        private bool _shouldAnalyze;
        private bool _protectEnabled;
        private bool _routeCoverageEnabled;

        public AzureFunctionsEventController(
            IConfiguration configuration,
            IAzureFunctionsEnvironment azureFunctionsEnvironment,
            IInvokedEntryPointFactory invokedEntryPointFactory,
            IThreadDataContainer threadDataContainer,
            IApplicationActivityTracker activityTracker,
            IFunctionInvokerFactory functionInvokerFactory,
            IDelegateHelper delegateHelper,
            IPropagatorScope propagatorScope,
            IEntryPointToUriMapper entryPointToUriMapper,
            ISourceProcessor sourceProcessor,
            RequestAnalysisScopeHelper requestAnalysisScopeHelper,
            IProtectManager protectManager,
            IEventLimitTracker eventLimitTracker,
            ISensorsEnvironment sensorsEnvironment,
            ITestUtilityVulnerabilityHelper testUtilityVulnerabilityHelper,
            LoggingScopeManager loggingScopeManager,
            IEntryPointFinder entryPointFinder,
            IProtectContextFactory protectContextFactory,
            ITraceMapFactory traceMapFactory)
        {
            _configuration = configuration;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
            _invokedEntryPointFactory = invokedEntryPointFactory;
            _threadDataContainer = threadDataContainer;
            _activityTracker = activityTracker;
            _functionInvokerFactory = functionInvokerFactory;
            _delegateHelper = delegateHelper;
            _propagatorScope = propagatorScope;
            _entryPointToUriMapper = entryPointToUriMapper;
            _sourceProcessor = sourceProcessor;
            _requestAnalysisScopeHelper = requestAnalysisScopeHelper;
            _protectManager = protectManager;
            _eventLimitTracker = eventLimitTracker;
            _sensorsEnvironment = sensorsEnvironment;
            _testUtilityVulnerabilityHelper = testUtilityVulnerabilityHelper;
            _loggingScopeManager = loggingScopeManager;
            _entryPointFinder = entryPointFinder;
            _protectContextFactory = protectContextFactory;
            _traceMapFactory = traceMapFactory;

            // Disable analysis if this is version 1, it's not built for it
            if (_azureFunctionsEnvironment.AzureFunctionsMajorVersion == 1)
            {
                Logger.Debug($"Unable to analyze Azure Functions version 1.");
                _shouldAnalyze = false;
            }
            else if (_configuration.GetBoolValue("agent.dotnet.feature_flags.enable_azure_functions_nonhttp_support"))
            {
                Logger.Debug($"Support for Azure Functions non-HTTP triggers is enabled.");
                _shouldAnalyze = true;
            }
            else
            {
                _shouldAnalyze = false;
            }

            // The handler subscribed here is removed in Dispose. Until that happens, the
            // configuration keeps a reference to this controller.
            _protectEnabled = _configuration.GetBoolValue("protect.enable");
            _configuration.ConfigChanged += OnConfigChanged;
            _routeCoverageEnabled = RouteCoverageUtils.IsEnabled(_configuration);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these three keys matter. When one of them changes, route coverage is
            // recomputed, even if only assess.enable or protect.enable changed.
            if (!e.ChangedContainsAny("assess.enable", "protect.enable", "agent.route_coverage.enable")) { return; }

            if (e.ChangedValueKeys.Contains("assess.enable"))
            {
                // Analysis follows assess.enable, while still respecting the version 1 and
                // feature flag checks made in the constructor.
                _shouldAnalyze = _azureFunctionsEnvironment.AzureFunctionsMajorVersion != 1
                    && _configuration.GetBoolValue("agent.dotnet.feature_flags.enable_azure_functions_nonhttp_support")
                    && _configuration.GetBoolValue("assess.enable");
            }
            if (e.ChangedValueKeys.Contains("protect.enable"))
            {
                _protectEnabled = _configuration.GetBoolValue("protect.enable");
            }
            // Recomputed from the full configuration rather than from the changed values. It is
            // set on every relevant change, not only when agent.route_coverage.enable changes.
            _routeCoverageEnabled = RouteCoverageUtils.IsEnabled(_configuration);
        }

        /// <summary>
        /// Must run once at startup, after configuration is loaded. If _shouldAnalyze is false at
        /// that moment, the callback is never registered, and turning analysis on later through
        /// configuration does not register it.
        /// </summary>
        public void Initialize()
        {
            // If not shouldAnalyze don't marry the static version of the
            // Azure Functions methods with the controller methods (until Function App v1
            // support) is implemented
            if (!_shouldAnalyze)
            {
                return;
            }

            // Here to prevent deadlock by starting/ending request scope while waiting on agent to start
            // Mark in async local that the current async local context is inside Telrario scope so that
            // no infinite async deadlock loop occurs when async locals are awaited
            _propagatorScope.IsInsideAsyncLocalScope = true;
            try
            {
                SetContainerDelegates();
            }
            finally
            {
                _propagatorScope.IsInsideAsyncLocalScope = false;
            }
        }

        private void SetContainerDelegates()
        {
            // If not shouldAnalyze don't marry the static version of the
            // Azure Functions methods with the controller methods (until Function App v1
            // support) is implemented
            if (!_shouldAnalyze)
            {
                return;
            }

            try
            {
                // Registers FunctionInvokerCreateCallback under this delegate name. The helper
                // then calls it with a single object every time a function invoker is created.
                _delegateHelper.CreateAndPopulateSingleObjectWithReturnDelegate("AzureFunctionsFunctionInvokerCreatedDelegate", FunctionInvokerCreateCallback, true);
            }
            catch (InvalidCastException e)
            {
                // A failure to bind the delegate is logged rather than thrown. Startup continues,
                // but no function will be wrapped.
                Logger.Error(e, $"Could not set {nameof(AzureFunctionsEventController)} delegate fields. Azure Functions functionality will not be analyzed.");
            }
            catch (DelegateHelperException e)
            {
                Logger.Error(e, $"Could not set {nameof(AzureFunctionsEventController)} delegate fields. Azure Functions functionality will not be analyzed.");
            }
        }

        /// <summary>
        /// Receives object[] { innerInvoker, MethodInfo } and returns a wrapping invoker, or null
        /// when the function is not to be wrapped. For example, a method with an HTTP trigger gets
        /// past the type checks but is rejected by the trigger check and returns null. Each
        /// rejection is logged at its own level: malformed input is logged as an error, unsupported
        /// entry points as a warning.
        /// </summary>
        public object FunctionInvokerCreateCallback(object singleObject)
        {
            // If not shouldAnalyze don't marry the static version of the
            // Azure Functions methods with the controller methods (until Function App v1
            // support) is implemented
            if (!_shouldAnalyze)
            {
                return null;
            }

            // The pattern binds parameters only on success. A null singleObject also fails this
            // test and is reported as "<null>".
            if (!(singleObject is object[] parameters))
            {
                Logger.Error($"Expected single object to be type '{typeof(object[])}', but it was of type '{singleObject?.GetType().Name ?? "<null>"}'.");
                return null;
            }

            if (parameters.Length != 2)
            {
                Logger.Error($"Expected parameters to have length 2, but it had length of '{parameters.Length}'.");
                return null;
            }

            if (parameters[0] is null)
            {
                Logger.Error($"Inner invoker was null.");
                return null;
            }

            // The inner invoker is checked only for null. Its type is passed through unchecked to
            // the factory.
            if (!(parameters[1] is MethodInfo method))
            {
                Logger.Error($"Expected parameter to be type '{typeof(MethodInfo)}', but it was of type '{parameters[1]?.GetType().Name ?? "<null>"}'.");
                return null;
            }

            var entryPoint = _entryPointFinder.FindMethodEntryPoint(method);
            
            if (entryPoint is null)
            {
                Logger.Warn($"No valid Entry Point found, method will not be wrapped. Method: '{method}'");
                return null;
            }
            
            if (entryPoint.TriggerInfo is null)
            {
                Logger.Warn($"Entry Point did not have valid TriggerInfo, method will not be wrapped. Method: '{method}'");
                return null;
            }

            // Only Service Bus triggers reach the factory. RequestStart and RequestEnd, and the
            // rest of this class, assume the trigger message is the function's first parameter.
            if (entryPoint.TriggerInfo.TriggerType != AzureFunctionsTriggerType.ServiceBus)
            {
                Logger.Warn($"Entry Point Trigger is {entryPoint.TriggerInfo.TriggerType}, only {AzureFunctionsTriggerType.ServiceBus} Triggers are wrapped. Method: '{method}'");
                return null;
            }

            Logger.Info($"Entry Point Trigger is {entryPoint.TriggerInfo.TriggerType} and will be wrapped. Method: '{method}'");

            // The wrapper is created with RequestStart and RequestEnd as its before and after
            // hooks, so both run once for each invocation of this method.
            return _functionInvokerFactory.Create(parameters[0], method, RequestStart, RequestEnd);
        }

        /// <summary>
        /// Called before the function body runs. Any error other than AttackBlockedException is
        /// logged and swallowed, so the function still runs; in that case some or all of the
        /// analysis state is missing.
        /// </summary>
        public Task RequestStart(MethodInfo method, object instance, object[] parameters)
        {
            try
            {
                // If not shouldAnalyze don't marry the static version of the
                // Azure Functions methods with the controller methods (until Function App v1
                // support) is implemented
                if (!_shouldAnalyze)
                {
                    return Task.CompletedTask;
                }

                // Reset at the start, so a value left over from an earlier invocation in the same
                // flow cannot make RequestEnd treat this one as started.
                _invocationSetThreadData.Value = false;
                IInvokedEntryPoint invokedEntryPoint = _invokedEntryPointFactory.Create(method, parameters);

                if (invokedEntryPoint == null || invokedEntryPoint.EntryPoint == null)
                {
                    Logger.Warn($"{nameof(RequestStart)} - Failed to get invoked entry point from method '{method.DeclaringType}.{method.Name}'.");
                    return Task.CompletedTask;
                }

                IDisposable scope = null;
                {
                    // Allocate a new correlation ID for the current request
                    {
                        // A fresh correlation scope is created for each invocation. It is
                        // registered under the current correlation ID so that RequestEnd can
                        // dispose it through _loggingScopeManager.DisposeOf.
                        scope = LoggingContext.CreateCorrelationScope();
                        _loggingScopeManager.Add(CorrelationIdContext.Current, scope);
                    }
                }

                Logger.Trace($"{nameof(RequestStart)} - Invoked Azure Function entry point '{invokedEntryPoint.EntryPoint.Id}' with '{invokedEntryPoint.EntryPoint.TriggerInfo.TriggerType}' trigger.");
                // This must run before the assess scope is opened, because it places the
                // ThreadData that the scope and the source processor work with.
                StartTriggeredRequest(invokedEntryPoint, instance);

                // The decision object is passed with one true flag followed by two false ones. If
                // StartTriggeredRequest throws, this line is skipped and no scope is stored.
                _invocationRequestScope.Value = _requestAnalysisScopeHelper.StartAssessRequestScope(new ResponseCaptureDecision(true, false, false));
            }
            catch (AttackBlockedException e)
            {
                string requestSignature = "";
                // invokedEntryPoint could be null, that's ok. We just need a value for requestSignture below if it throws.
                IInvokedEntryPoint invokedEntryPoint = _invokedEntryPointFactory.Create(method, parameters);
                // The signature is built only for the log line. When no invoked entry point is
                // found, it falls back to DeclaringType.Name, for example
                // "MyApp.Functions.ProcessOrder".
                requestSignature = invokedEntryPoint == null ? $"{method.DeclaringType}.{method.Name}" : _entryPointToUriMapper.Map(invokedEntryPoint.EntryPoint).AsUriString();
                Logger.Warn("An attack blocked exception was thrown. This is informative only, no action is required. " + nameof(RequestStart) + " - " + requestSignature);
                Logger.Warn("Attack blocked exception message: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"{nameof(RequestStart)} - Error while processing Azure Functions.");
                // Disposes any scope already stored in this flow and clears it, so RequestEnd will
                // not dispose it a second time.
                _invocationRequestScope.Value?.Dispose();
                _invocationRequestScope.Value = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Called after the function returns. The finally block runs even on the early returns, so
        /// the assess scope and the correlation scope of this flow are always released, whether or
        /// not analysis is enabled.
        /// </summary>
        public Task RequestEnd(MethodInfo method, object instance, object[] parameters, object returnObj)
        {
            try
            {
                // If not shouldAnalyze don't marry the static version of the
                // Azure Functions methods with the controller methods (until Function App v1
                // support) is implemented
                if (!_shouldAnalyze)
                {
                    return Task.CompletedTask;
                }

                // The invoked entry point is resolved again from the method and parameters instead
                // of being carried over from RequestStart.
                IInvokedEntryPoint invokedEntryPoint = _invokedEntryPointFactory.Create(method, parameters);
                IEntryPoint entryPoint = invokedEntryPoint?.EntryPoint;
                if (invokedEntryPoint == null || entryPoint == null)
                {
                    Logger.Warn($"{nameof(RequestEnd)} - Failed to get invoked entry point from method '{method.DeclaringType}.{method.Name}'.");
                    return Task.CompletedTask;
                }

                Logger.Trace($"{nameof(RequestEnd)} - Invoked Azure Function entry point '{entryPoint.Id}' with '{entryPoint.TriggerInfo.TriggerType}' trigger.");
                // EndTriggeredRequest relies on ThreadData and on _invocationSetThreadData from
                // the matching RequestStart in the same async flow.
                EndTriggeredRequest();
            }
            finally
            {
                // The scope is cleared after disposal so it is not disposed again.
                _invocationRequestScope.Value?.Dispose();
                _invocationRequestScope.Value = null;
                _loggingScopeManager.DisposeOf(CorrelationIdContext.Current);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the request model for one invocation and publishes it as ThreadData. The steps
        /// run in this order: route and queue data, request data, activity start, contexts,
        /// ThreadData, message source, protect start.
        /// </summary>
        private void StartTriggeredRequest(IInvokedEntryPoint invokedEntryPoint, object instance)
        {
            IFunctionUri functionUri = _entryPointToUriMapper.Map(invokedEntryPoint.EntryPoint);
            RequestActivity requestActivity = new RequestActivity();
            requestActivity.SetPlatform("Azure Functions");

            if (_routeCoverageEnabled)
            {
                // For example, a function named ProcessOrder with entry point Id 42 is recorded as
                // "Azure Functions: ProcessOrder/42".
                string routeSignature = $"Azure Functions: {invokedEntryPoint.EntryPoint?.FunctionName}/{invokedEntryPoint.EntryPoint?.Id}";
                requestActivity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, routeSignature);
                Logger.Trace(() => $"Coverage - Observed {routeSignature}");
            }

            // if this entry point has service bus triggers, record the queue name in supplemental data
            if (invokedEntryPoint?.EntryPoint?.TriggerInfo?.TriggerType == AzureFunctionsTriggerType.ServiceBus &&
                functionUri is IServiceBusUri serviceBusUri)
            {
                requestActivity.AddOrUpdateSupplementalData(FindingProperties.QueueName, serviceBusUri.EntityName);
            }

            // The function's arguments take the place of query parameters, keyed by parameter
            // name. Headers are passed as the empty dictionary further down.
            ConcurrentDictionary<string, List<string>> queryParams = invokedEntryPoint.EntryPoint != null ?
                GetEntryPointParameters(invokedEntryPoint.EntryPoint, invokedEntryPoint.FunctionParameterValues) :
                new ConcurrentDictionary<string, List<string>>();
            RequestData requestData = new RequestData(
                nameof(AzureFunctionsTriggerType.ServiceBus).ToUpperInvariant(),
                null,
                null,
                _azureFunctionsEnvironment.AzureFunctionsVersion,
                functionUri.AsUriString(),
                null,
                queryParams,
                new ConcurrentDictionary<string, List<string>>());

            _activityTracker.RecordRequestStart();

            // A protect context is created only while protect is enabled. Otherwise ProtectContext
            // stays null, and the protect manager receives a null context.
            var protectCtx = _protectEnabled ? _protectContextFactory.Create(null, null) : null;

            var assessCtx = new AssessContext(_traceMapFactory);
            assessCtx.HandleRequestStart();

            var threadData = new ThreadData
            {
                Request = requestData,
                RequestActivity = requestActivity,
                ResponseState = null,
                AssessContext = assessCtx,
                ProtectContext = protectCtx
            };

            // The flag is set only after the container is assigned. If anything above throws, the
            // flag stays false, and EndTriggeredRequest will skip the end processing.
            _threadDataContainer.ThreadData = threadData;
            _invocationSetThreadData.Value = true;

            // The message source is set before protect start is reported. If the first argument is
            // neither a string nor a byte array, this throws, and OnRequestStart is not called for
            // the invocation.
            SetRequestSource(requestData, instance, invokedEntryPoint.FunctionParameterValues);
            _protectManager.OnRequestStart(new ProtectInfo(requestData, requestActivity, protectCtx));
        }

        /// <summary>
        /// Converts the entry point parameters object array to a Concurrent Dictionary, like
        /// what is used in the Request for QueryParams with its a list for each of its parameters
        /// instead of a single entry for each.
        /// </summary>
        /// <param name="entryPoint"></param>
        /// <param name="paramArray"></param>
        /// <returns></returns>
        private ConcurrentDictionary<string, List<string>> GetEntryPointParameters(IEntryPoint entryPoint, object[] paramArray)
        {
            // The argument and name arrays are paired by index, so their lengths must be equal. A
            // mismatch throws, and RequestStart's general catch logs it.
            if (paramArray.Length != entryPoint.MethodParameterNames.Length)
            {
                // have a mismatch, this shouldn't be possible but let's catch it here and throw
                throw new Exception($"Entry point method takes {entryPoint.MethodParameterNames.Length} " +
                    $"parameters, but parameter array has {paramArray.Length} items.");
            }

            ConcurrentDictionary<string, List<string>> conDict = new ConcurrentDictionary<string, List<string>>();
            int i = 0;
            string paramKey;
            List<string> paramValues;
            while (i < paramArray.Length)
            {
                paramKey = entryPoint.MethodParameterNames[i];
                // Each argument becomes a one-item list of its ToString text, and a null argument
                // becomes an empty list. For example, names ["message", "log"] with values
                // ["hello", null] give { message: ["hello"], log: [] }.
                paramValues = paramArray[i] == null ? new List<string>() : new List<string>() { $"{paramArray[i]}" };
                // TryAdd keeps the first value when two names are equal, so a repeated name does
                // not throw.
                conDict.TryAdd(paramKey, paramValues);
                i++;
            }
            return conDict;
        }

        /// <summary>
        /// This populates the source for the request. We can assume that first function param
        /// is the message from the queue. Let's also add the source to the request body so
        /// data flow is propagated
        /// </summary>
        /// <param name="requestData"></param>
        /// <param name="instance"></param>
        /// <param name="entryPointParameters"></param>
        private void SetRequestSource(RequestData requestData, object instance, object[] entryPointParameters)
        {
            // Only the first argument is used as the message. An empty array throws before it is
            // read.
            if (entryPointParameters.Length <= 0)
            {
                throw new Exception("Cannot set the request source because there are no entry point parameters.");
            }

            object data = entryPointParameters[0];

            string str = data as string;
            if (str != null)
            {
                // The string itself is both the tracked value and the first argument of the
                // context. Registering it as a source lets data flow be tracked from the message
                // onward.
                var inputContext = new DataflowContext(str, null, new object[] { str, null }, null);

                _sourceProcessor.AddSource("Azure Functions FunctionInvoker.InvokeAsync", ref inputContext, str);
                // The message text also becomes the request body, so it appears in the request
                // data reported at request end.
                requestData.SetBody(str);
            }
            else if (data is byte[] bytes)
            {
                var inputContext = new DataflowContext(bytes, null, new object[] { bytes, null }, null);

                _sourceProcessor.AddSource("Azure Functions FunctionInvoker.InvokeAsync", ref inputContext, bytes);
                // avoid creating duplicate byte[]
                requestData.SetTruncatedBodyBytes(bytes.Length, (destination) => Buffer.BlockCopy(bytes, 0, destination, 0, destination.Length));
            }
            else
            {
                // Types other than string and byte[], including null, are not handled. The
                // exception names the type, or "<null>", in the log written by RequestStart.
                throw new Exception($"Unknown Azure Functions ServiceBus trigger input type '{data?.GetType().Name ?? "<null>"}'.");
            }
        }

        /// <summary>
        /// Reads the ThreadData set by StartTriggeredRequest, reports the request end to protect
        /// and to the activity tracker, records event counts, and closes the assess context.
        /// </summary>
        private void EndTriggeredRequest()
        {
            IThreadData threadData = _threadDataContainer.ThreadData;
            // The container may hand back a fresh wrapper on each read, so this invocation's own
            // record, not the container's object, tells whether its RequestStart set thread data.
            if (!_invocationSetThreadData.Value)
            {
                Logger.Warn($"{nameof(EndTriggeredRequest)} - ThreadData was not set for this invocation.");
                return;
            }

            // Protect is told the request has ended before any assess reporting, with an empty
            // response definition, since there is no HTTP response.
            _protectManager.OnRequestEnd(ProtectInfo.Create(threadData), new ResponseDefinition());

            IAssessContext assessContext = threadData.AssessContext;

            RequestData requestData = threadData.Request;
            if (requestData is null)
            {
                Logger.Warn($"{nameof(EndTriggeredRequest)} - ThreadData request context is null.");
            }
            else
            {
                // A null assess context gives the converter null input sources instead of being
                // skipped. The request is still reported, with whatever the converter returns for
                // null.
                var eventList = EventSourceConverter.Convert(assessContext != null ? assessContext.InputSources : null);

                // Write request end span event
                _activityTracker.RecordRequestEnd(
                    threadData.Request,
                    threadData.RequestActivity,
                    string.Empty,
                    _sensorsEnvironment.AppInfo?.EndorsedSessionId ?? string.Empty,
                    eventList);
                _testUtilityVulnerabilityHelper.AddRequestEndDataToMetadata(threadData.Request, threadData.RequestActivity);
            }

            // Counts are tracked even when request data is null, and default to 0 and 0 when there
            // is no assess context.
            _eventLimitTracker.Track(assessContext?.SourceEventCount ?? 0, assessContext?.PropagationEventCount ?? 0);

            if (assessContext != null)
            {
                assessContext.HandleRequestEnd();
            }
        }

        /// <summary>
        /// Unsubscribes from configuration changes. After this, the flags keep their last values
        /// and are no longer updated.
        /// </summary>
        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
