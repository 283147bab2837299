/*
 * Records non-HTTP Azure Functions invocations as short-lived requests so they can be analysed
 * like HTTP requests. A rule callback hands TriggerCallback the intercepted method's arguments.
 * The factory resolves them to an invoked entry point, and HTTP triggers are left to HTTP request
 * analysis. For other triggers, StartTriggeredRequest builds request data from a synthesized URI
 * and the stringified arguments, and installs it as the current request. The finally block in the
 * same callback then ends it. Any failure other than the rethrown blocking exception is logged
 * with masked, length-limited renderings of the call's return value, target and arguments.
 */
namespace LanlaTra.Framework.AzureFunctions
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using DalteNo.Configurations;
    using LanlaTra.Model.Http;
    using LanlaTra.Product.Assess;
    using LanlaTra.Product.Protect;
    using LanlaTra.Product.Protect.Rules;
    using DalteNo.Utilities;

    using static DalteNo.Logs.NLogManager;
    using static DalteNo.Logs.Log;
    using System.Diagnostics;


    public class AzureFunctionsEventController : IAzureFunctionsEventController, IDisposable
    {
        private static readonly NLog.ILogger Logger = CreateLogger("AzureFunctionsEventController");

        private static readonly ConcurrentDictionary<string, IEntryPoint> AzureFunctionsCache = new ConcurrentDictionary<string, IEntryPoint>();

        private readonly IConfiguration _configuration;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;
        private readonly IInvokedEntryPointFactory _invokedEntryPointFactory;
        private readonly IAssessContext _assessContext;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IRequestContext _requestContext;
        private readonly IServiceBusConnectionStringProvider _serviceBusConnectionStringProvider;
        private readonly IApplicationActivityTracker _activityTracker;
        /// <summary>
        /// Starts true and is cleared only in the constructor for major version 1, after which
        /// every TriggerCallback on this instance returns immediately.
        /// </summary>
        private readonly bool _shouldAnalyze = true;

        public AzureFunctionsEventController(
            IConfiguration configuration,
            IRuntimeUtil runtimeUtil,
            IAzureFunctionsEnvironment azureFunctionsEnvironment,
            IInvokedEntryPointFactory invokedEntryPointFactory,
            IAssessContext assessContext,
            IAssessScopeHelper assessScopeHelper,
            IRequestContext requestContext,
            IServiceBusConnectionStringProvider serviceBusConnectionStringProvider,
            IApplicationActivityTracker activityTracker)
        {
            _configuration = configuration;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
            _invokedEntryPointFactory = invokedEntryPointFactory;
            _runtimeUtil = runtimeUtil;
            _assessContext = assessContext;
            _assessScopeHelper = assessScopeHelper;
            _requestContext = requestContext;
            _serviceBusConnectionStringProvider = serviceBusConnectionStringProvider;
            _activityTracker = activityTracker;
            // The handler is removed again in Dispose; until then the configuration's event keeps
            // a reference to this instance.
            _configuration.ConfigChanged += OnConfigChanged;

            var majorVersion = _azureFunctionsEnvironment.AzureFunctionsMajorVersion;
            if (majorVersion == 1)
            {
                Logger.Debug("Unable to analyze Azure Functions version 1.");
                _shouldAnalyze = false;
            }
        }

        /// <summary>
        /// Handles a change of the configuration.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The specifics relating to the event.</param>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
        }

        /// <summary>
        /// Callback for rules.
        /// </summary>
        /// <param name="ruleId">The rule ID.</param>
        /// <param name="returnObject">The object returned by the original method.</param>
        /// <param name="thisObject">The object on which the method was called.</param>
        /// <param name="paramArray">Parameters passed to the callback.</param>
        /// <param name="metadata">Metadata for the method that was replaced.</param>
        public void TriggerCallback(
            string ruleId,
            object returnObject,
            object thisObject,
            object[] paramArray,
            object metadata)
        {
            if (!_shouldAnalyze)
            {
                return;
            }

            // Stays false unless StartTriggeredRequest completes, so the finally block only ends a
            // request this call actually began, including when Create throws or returns null.
            var requestStarted = false;

            try
            {
                var invokedEntryPoint = _invokedEntryPointFactory.Create(paramArray);
                // A null entry point returns straight away; the finally block still runs but has
                // nothing to end.
                if (invokedEntryPoint == null)
                {
                    return;
                }

                // HTTP-triggered functions are skipped here so the same invocation is not also
                // recorded as a triggered request.
                if (invokedEntryPoint.EntryPoint.TriggerInfo.TriggerType == AzureFunctionsTriggerType.Http)
                {
                    Logger.Debug($"Invoked Azure Function entry point '{invokedEntryPoint.EntryPoint.Id}' " +
                        $"with '{invokedEntryPoint.EntryPoint.TriggerInfo.TriggerType}' trigger " +
                        $"and will be processed by HTTP request analysis.");
                    return;
                }

                Logger.Debug($"Invoked Azure Function entry point '{invokedEntryPoint.EntryPoint.Id}' " +
                    $"with '{invokedEntryPoint.EntryPoint.TriggerInfo.TriggerType}' trigger.");

                // Exceptions thrown while building the URI or parameters, such as an unsupported
                // trigger type or a missing connection string, reach the generic catch below with
                // requestStarted still false.
                requestStarted = StartTriggeredRequest(invokedEntryPoint);
            }
            catch (AttackBlockedException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogError(ruleId, returnObject, paramArray, thisObject, e);
            }
            finally
            {
                // The request therefore lives only for the duration of this callback: it is
                // started and cleared within one call.
                EndTriggeredRequest(requestStarted);
            }
        }

        private bool StartTriggeredRequest(IInvokedEntryPoint invokedEntryPoint)
        {
            var assessTraceMap = _assessContext.TraceMap;
            // A non-null trace map means assess state is already present, so nothing is replaced
            // and false tells the caller not to end anything.
            if (assessTraceMap != null)
            {
                return false;
            }

            var entryPointUri = GetEntryPointUri(invokedEntryPoint.EntryPoint);
            var entryPointParameters = GetEntryPointParameters(
                invokedEntryPoint.EntryPoint, invokedEntryPoint.FunctionParameterValues);
            var activity = RequestActivity.CreateActivity(invokedEntryPoint.EntryPoint.FunctionName, entryPointUri);

            // Protect data is attached only when "protect.enable" is true; otherwise the request
            // carries a null protect context.
            var protectContext = _configuration.GetBoolValue("protect.enable")
                ? new ProtectContext()
                : null;

            // Only the function name, runtime version, URI, parameters, activity and protect
            // context are known for a non-HTTP trigger; the remaining slots are passed as null.
            var requestData = new RequestData(
                invokedEntryPoint.EntryPoint.FunctionName,
                null,
                null,
                _azureFunctionsEnvironment.AzureFunctionsVersion,
                entryPointUri,
                null,
                entryPointParameters,
                null,
                null,
                activity,
                protectContext);

            // Activity is recorded and assess is told about the start before the request data
            // becomes current; EndTriggeredRequest undoes the last two steps.
            _activityTracker.RecordRequestStart();
            _assessContext.HandleRequestStart();
            _requestContext.SetCurrent(requestData);

            return true;
        }

        /// <summary>
        /// Only ServiceBus triggers produce a URI; every other type throws, and TriggerCallback
        /// catches and logs that exception.
        /// </summary>
        private string GetEntryPointUri(IEntryPoint entryPoint)
        {
            switch (entryPoint.TriggerInfo.TriggerType)
            {
                case AzureFunctionsTriggerType.ServiceBus:
                    var serviceBusConnectionString = _serviceBusConnectionStringProvider.Read(entryPoint.TriggerInfo);
                    if (serviceBusConnectionString == null)
                    {
                        throw new Exception("ServiceBus connection string not found.");
                    }

                    string entityPath;
                    // The queue name is preferred, then the topic name; only when neither
                    // parameter exists is the entity path taken from the connection string.
                    if (!(entryPoint.TriggerInfo.Parameters.TryGetValue("QueueName", out entityPath) ||
                        entryPoint.TriggerInfo.Parameters.TryGetValue("TopicName", out entityPath)))
                    {
                        entityPath = serviceBusConnectionString.EntityPath;
                    }

                    // For example, endpoint "E" with queue "orders" gives "E/orders", while a null
                    // or empty entity path gives "E" alone.
                    var entityPathSuffix = string.IsNullOrEmpty(entityPath) ? string.Empty : $"/{entityPath}";
                    return serviceBusConnectionString.Endpoint + entityPathSuffix;

                default:
                    throw new Exception($"Unsupported trigger type '{entryPoint.TriggerInfo.TriggerType}'.");
            }
        }

        /// <summary>
        /// Maps each method parameter name to a list holding that argument's string form, so the
        /// request looks like one with named parameters.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> GetEntryPointParameters(IEntryPoint entryPoint, object[] paramArray)
        {
            var entryPointParameters = new ConcurrentDictionary<string, List<string>>();
            switch (entryPoint.TriggerInfo.TriggerType)
            {
                case AzureFunctionsTriggerType.ServiceBus:
                    // Names and values are paired by position, so the counts must match exactly or
                    // the whole request is abandoned.
                    if (paramArray.Length != entryPoint.MethodParameterNames.Length)
                    {
                        throw new Exception(
                            $"Entry point method takes {entryPoint.MethodParameterNames.Length} " +
                            $"parameters, but parameter array has {paramArray.Length} items.");
                    }

                    for (int i = 0; i < paramArray.Length; i++)
                    {
                        // A null argument becomes an empty list rather than a list containing an
                        // empty string.
                        List<string> list = paramArray[i] != null
                            ? new List<string> { $"{paramArray[i]}" }
                            : new List<string>();

                        // TryAdd keeps the first value if a parameter name repeats.
                        entryPointParameters.TryAdd(entryPoint.MethodParameterNames[i], list);
                    }

                    break;

                default:
                    throw new Exception($"Unsupported trigger type '{entryPoint.TriggerInfo.TriggerType}'.");
            }

            return entryPointParameters;
        }

        private void EndTriggeredRequest(bool requestStarted)
        {
            // Nothing is cleared when no request was started, so an existing current request set
            // elsewhere survives.
            if (!requestStarted) return;
            _assessContext.HandleRequestEnd();
            _requestContext.SetCurrent(null);
        }

        /// <summary>
        /// Disposes of this instance.
        /// </summary>
        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }

        /// <summary>
        /// Log a given exception.
        /// </summary>
        /// <param name="ruleId">The rule ID.</param>
        /// <param name="returnObject">The object returned by the original method.</param>
        /// <param name="paramArray">Parameters passed to the callback.</param>
        /// <param name="thisObject">The object on which the method was called.</param>
        /// <param name="e">The specific exception to log.</param>
        private void LogError(
            string ruleId,
            object returnObject,
            object[] paramArray,
            object thisObject,
            Exception e)
        {
            // The scope wraps all the string building and logging below, including the fallback in
            // the catch block.
            using (var scope = _assessScopeHelper.StartScope(true))
            {
                var requestData = _requestContext.Current;

                try
                {
                    // The current request may be absent (for example, when the failure happened
                    // before or without a start), so the URI falls back to empty.
                    var requestUri = requestData?.Uri ?? string.Empty;
                    var methodReturn = GetStringValueOfObject(returnObject);
                    var methodParams = paramArray == null
                        ? string.Empty
                        : string.Join(",", GetStringValueOfObject(paramArray));
                    var methodThis = GetStringValueOfObject(thisObject);

                    Logger.Warn(
                        e,
                        $"Unhandled Sensor Callback Exception. (RuleID: '{ruleId}'," +
                        $" Request: '{Mask(requestUri)}'," +
                        $" MethodCall Return: '{Mask(methodReturn)}'," +
                        $" MethodCall This: '{Mask(methodThis)}'," +
                        $" MethodCall Params: '{Mask(methodParams)}'," +
                        $" FullStack: {Mask(Environment.StackTrace)})");
                }
                catch (Exception ex)
                {
                    // If rendering or logging fails, both the logging failure and the original
                    // exception are kept together in one AggregateException.
                    var ae = new AggregateException(ex, e);
                    var uri = requestData?.Uri ?? string.Empty;
                    Logger.Error(ae, $"Error logging exception. (RuleID: '{ruleId}', URI: '{Mask(uri)}')");
                }
            }
        }

        /// <summary>
        /// Null renders as the text 'null' in quotes; anything longer than 1000 characters is cut
        /// to its first 985 plus the 15-character marker, giving exactly 1000.
        /// </summary>
        private static string GetStringValueOfObject(object o)
        {
            if (o == null)
            {
                return "'null'";
            }

            var result = GetStringValueOfNonNullObject(o);

            if (result.Length > 1000)
            {
                return result.Substring(0, 985) + "...TRUNCATED...";
            }

            return result;
        }

        private static string GetStringValueOfNonNullObject(object o)
        {
            // The string[] and char[] checks must come before object[], because a string[] also
            // matches the object[] pattern and would otherwise lose its "str[]" prefix.
            if (o is string[] arr)
                return "str[]{" + string.Join(",", arr) + "}";

            if (o is char[] carr)
                return "char[]{" + new string(carr, 0, carr.Length) + "}";

            // Each element goes back through GetStringValueOfObject, so nulls inside arrays render
            // as 'null' and each element is truncated separately before the outer result is
            // truncated again.
            if (o is object[] objects)
            {
                var list = new List<string>();

                for (var i = 0; i < objects.Length; i++)
                {
                    object value = objects[i];
                    list.Add(GetStringValueOfObject(value));
                }

                return "obj[]{" + string.Join(",", list.ToArray()) + "}";
            }

            return o.ToString();
        }
    }
}
