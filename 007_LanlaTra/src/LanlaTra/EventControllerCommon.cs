/*
 * Receives callbacks from instrumented methods and routes each one to the rule action found by
 * rule id. `Initialize` must run first: it takes the rule-action map from the init state and
 * registers every callback by name through the delegate helper. The three dataflow callbacks exit
 * early when the map is missing, the rule is unknown, or an assessment rule has no trace map for
 * the current thread. Otherwise they run the action, with or without an assess scope, and let
 * `AttackBlockedException` escape while logging other exceptions. The scope callbacks set the
 * async-local and thread-static flags on the shared propagator scope and report each decision to
 * the profiler provider.
 */
#nullable enable

using DalteNo;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using NLog;
using System;
using System.Collections.Generic;

using LanlaTra.Instrumentation.Delegates;

namespace LanlaTra
{
   /// <summary>
   /// Contains Sensor Event handling logic that is shared between Framework and DotNetCore
   /// </summary>
   public class EventControllerCommon : Instrumentation.ISensorPlugin, ICallbackDelegateProvider
   {
      private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("EventControllerCommon");
      /// <summary>
      /// Null until `Initialize` copies it from the init state, so each dataflow callback checks it
      /// before use.
      /// </summary>
      private RuleActionMap _ruleActionMap = default!;

      /// <summary>
      /// Assigned in `SetContainerDelegates` only after both dataflow delegates are created, so it
      /// stays unset if registration fails before that point.
      /// </summary>
      public DataflowDelegate SensorCallbackDelegate { get; private set; }

      private readonly SensorsInitState _sensorInitState;
      private readonly IDelegateHelper _delegateHelper;
      private readonly IPropagatorScope _propagatorScope;
      private readonly IAssessScopeHelper _assessScopeHelper;
      private readonly IThreadDataContainer _threadDataContainer;
      private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
      private readonly IRuntimeUtil _runtimeUtil;

      public EventControllerCommon(SensorsInitState sensorInitState,
                                   IPropagatorScope propagatorScope,
                                   IAssessScopeHelper assessScopeHelper,
                                   IThreadDataContainer threadDataContainer,
                                   IDelegateHelper delegateHelper,
                                   ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
                                   IRuntimeUtil runtimeUtil)
      {
         _sensorInitState = sensorInitState;
         _propagatorScope = propagatorScope;
         _assessScopeHelper = assessScopeHelper;
         _threadDataContainer = threadDataContainer;
         _delegateHelper = delegateHelper;
         _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
         _runtimeUtil = runtimeUtil;

         return;
      }

      public void Initialize()
      {
         // The map must be in place before the delegates are registered, because the callbacks can
         // fire as soon as they are populated.
         _ruleActionMap = _sensorInitState.RuleActionMap;

         // While this flag is true, both `TryEnter` callbacks return false, so no scope can be
         // entered during registration; the finally block clears it even if registration throws.
         _propagatorScope.IsInsideAsyncLocalScope = true;
         try
         {
            SetContainerDelegates();
         }
         finally
         {
            _propagatorScope.IsInsideAsyncLocalScope = false;
         }

         return;
      }


      /// <summary>
      /// Analyze Shadow Object on the returnObject, the thisObject, and all paramArray object for flow Observations
      /// </summary>
      /// <exception cref="AttackBlockedException">
      /// Rethrows an <see cref="AttackBlockedException"/>; any other exception is logged.
      /// </exception>
      private void SensorDelegate_Callback(string ruleId,
                                          object? returnObject,
                                          object? thisObject,
                                          object[] paramArray,
                                          object? metadata)
      {
         // Callbacks that arrive before `Initialize` do nothing.
         if (_ruleActionMap is null)
         {
            return;
         }

         // Built before the try block so the catch handler can log its rule id, objects and
         // parameters.
         DataflowContext context = new(ruleId, returnObject, thisObject, paramArray, metadata);
         Instrumentation.Policy.Rule? rule = null;

         try
         {
            RuleActionPair? ruleAction = _ruleActionMap.GetRuleActionForId(ruleId);
            if (ruleAction is null)
            {
               return;
            }

            rule = ruleAction.Rule;

            // Assessment rules other than `CallbackMethodRule` need the current request's trace
            // map, and they end here when the thread has no assess context or trace map.
            if (rule.RuleType == RuleType.Assessment && rule is not CallbackMethodRule)
            {
               if (_threadDataContainer.ThreadData.AssessContext?.TraceMap is null)
               {
                  return;
               }
            }

            using IDisposable? sensorTagTimer = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(ruleAction);
            // Scoped rules run the action directly. Other rules first record whether the call
            // arrived inside the async-local scope, then run the action inside an assess scope
            // that is disposed right after `Execute`.
            if (rule.IsScoped)
            {
               ruleAction.Action.Execute(ref context);
            }
            else
            {
               context.WasScopedOnCallback = _propagatorScope.IsInsideAsyncLocalScope;

               using AssessScopeHelper.ScopeHelper assessScope = _assessScopeHelper.StartScope();

               ruleAction.Action.Execute(ref context);
            }
         }
         catch (AttackBlockedException ex)
         {
            // Rethrown so the block reaches the instrumented method's caller instead of being
            // logged and swallowed.
            throw;
         }
         catch (Exception e)
         {
            // Any other exception is logged and swallowed, so the instrumented method carries on.
            LogError(context.RuleId,
                     context.ReturnObject,
                     context.ParamArray,
                     context.ThisObject,
                     rule,
                     e);
         }

         return;
      }

      /// <summary>
      /// Analyze Shadow Objects on returnObject, the thisObject, and all paramArray objects for flow Observations
      /// </summary>
      private object? SensorWithReturnDelegate_Callback(string ruleId,
                                                       object? returnObject,
                                                       object? thisObject,
                                                       object?[] paramArray,
                                                       object? metadata)
      {
         if (_ruleActionMap is null)
         {
            return null;
         }

         DataflowContext context = new(ruleId, returnObject, thisObject, paramArray, metadata);
         Instrumentation.Policy.Rule? rule = null;
         try
         {
            RuleActionPair? ruleAction = _ruleActionMap.GetRuleActionForId(ruleId);
            if (ruleAction is null)
            {
               return null;
            }

            rule = ruleAction.Rule;

            // Only a `DataflowRule` with a non-null `Target` gets past these checks; every other
            // rule returns null.
            if (rule is not DataflowRule)
            {
               return null;
            }

            if (rule is DataflowRule dRule && dRule.Target is null)
            {
               return null;
            }

            if (rule.RuleType == RuleType.Assessment && rule is not CallbackMethodRule)
            {
               if (_threadDataContainer.ThreadData.AssessContext?.TraceMap is null)
               {
                  return null;
               }
            }

            using IDisposable? sensorTagTimer = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(ruleAction);
            if (rule is DataflowRule dataflowRule)
            {
               if (dataflowRule.IsScoped)
               {
                  ruleAction.Action.Execute(ref context);
               }
               else
               {
                  context.WasScopedOnCallback = _propagatorScope.IsInsideAsyncLocalScope;

                  using AssessScopeHelper.ScopeHelper assessScope = _assessScopeHelper.StartScope();

                  ruleAction.Action.Execute(ref context);
               }
            }

            // The action receives the context by ref and may replace `Metadata`; every early exit
            // and every logged exception returns null.
            return context.Metadata;
         }
         catch (AttackBlockedException ext)
         {
            throw;
         }
         catch (Exception ex)
         {
            LogError(context.RuleId,
                     context.ReturnObject,
                     context.ParamArray,
                     context.ThisObject,
                     rule,
                     ex);

            return null;
         }
      }

      /// <summary>
      /// Analyze Shadow Object as byte array
      /// </summary>
      /// <exception cref="AttackBlockedException">
      /// Rethrows an <see cref="AttackBlockedException"/>; any other exception is logged.
      /// </exception>
      private void RefStructSliceSensorDelegate_Callback(string ruleId, long returnIntPin, long thisIntPin, int startIndex, int length)
      {
         // Handles calls where the objects arrive as long pins rather than references, and reads
         // the trace map from the current thread's assess context.
         IThreadData threadData = _threadDataContainer.ThreadData;

         ITraceMap? traceMap = threadData.AssessContext is not null ? threadData.AssessContext.TraceMap : null;

         if (_ruleActionMap is null || traceMap is null)
         {
            return;
         }

         ITraceMap? nonNullTraceMap = threadData.AssessContext?.TraceMap;

         // Runs only when the pin of the instance is tracked in the current trace map.
         if (nonNullTraceMap is null || !nonNullTraceMap.IsIntPinTracked(thisIntPin))
         {
            return;
         }

         Instrumentation.Policy.Rule? rule = null;

         try
         {
            RuleActionPair? ruleAction = _ruleActionMap.GetRuleActionForId(ruleId);
            if (ruleAction is null)
            {
               return;
            }

            rule = ruleAction.Rule;

            using IDisposable? sensorTagTimer = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(ruleAction);

            // The slice arguments are matched to the rule signature. With one parameter type the
            // array is `[startIndex]`, and with two it is `[startIndex, length]`. Any other count,
            // such as three, throws, and the catch below logs it.
            string[]? pt = rule.SigInfo?.ParameterTypes;
            if (pt is null)
            {
               return;
            }

            object[] paramArray;
            if (pt.Length == 1)
            {
               paramArray = new object[] { startIndex };
            }
            else if (pt.Length == 2)
            {
               paramArray = new object[] { startIndex, length };
            }
            else
            {
               throw new Exception("Rule.SigInfo Mismatch for RefStructSliceSensorDelegate_Callback - Rule: '" + ruleId + "' SigInfo: '" + ruleAction.Rule?.SigInfo?.GetSignature(false) + "'");
            }

            // The pins are passed as the return and this objects, boxed as longs.
            DataflowContext dataflowContext = new(ruleId,
                                                  returnIntPin,
                                                  thisIntPin,
                                                  paramArray,
                                                  null);

            ruleAction.Action.Execute(ref dataflowContext);
         }
         catch (AttackBlockedException ex)
         {
            throw;
         }
         catch (Exception ex)
         {
            // Rebuilt here because the try block's context is out of scope; it always carries both
            // `startIndex` and `length`, whatever the signature.
            DataflowContext context = new(ruleId,
                                          returnIntPin,
                                          thisIntPin,
                                          [startIndex, length],
                                          null);

            LogError(context.RuleId,
                     context.ReturnObject,
                     context.ParamArray,
                     context.ThisObject,
                     rule,
                     ex);
         }
      }

      private bool GetShouldRequestBeAnalyzed_Callback()
      {
         // Reads the per-thread flag and reports it to the profiler provider before returning it.
         bool shouldThreadBeAnalyzed = _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed;

         _telrarioMiniProfilerSensorProvider.GetShouldRequestBeAnalyzedCallback(shouldThreadBeAnalyzed);

         return shouldThreadBeAnalyzed;
      }

      private bool TryEnterAsyncLocalScope_Callback()
      {
         // Thread-static scope blocks entry. Entry succeeds only when the thread is analyzed and
         // no async-local scope is active; a false result leaves the flags unchanged.
         if (_propagatorScope.IsInThreadStaticScope)
         {
            _telrarioMiniProfilerSensorProvider.TryEnterAsyncLocalScopeCallback(false);

            return false;
         }

         if (_threadDataContainer.ThreadData.ShouldThreadBeAnalyzed && !_propagatorScope.IsInsideAsyncLocalScope)
         {
            _propagatorScope.IsInsideAsyncLocalScope = true;

            _telrarioMiniProfilerSensorProvider.TryEnterAsyncLocalScopeCallback(true);

            return true;
         }

         _telrarioMiniProfilerSensorProvider.TryEnterAsyncLocalScopeCallback(false);

         return false;
      }

      private void LeaveAsyncLocalScope_Callback()
      {
         _telrarioMiniProfilerSensorProvider.LeaveAsyncLocalScopeCallback();

         // Clears the flag whether or not the matching `TryEnter` call returned true.
         _propagatorScope.IsInsideAsyncLocalScope = false;
      }

      private bool TryEnterThreadStaticScope_Callback()
      {
         // Mirrors the async-local check: entry is refused while either scope is active or the
         // thread is not analyzed.
         if (_propagatorScope.IsInThreadStaticScope)
         {
            _telrarioMiniProfilerSensorProvider.TryEnterThreadStaticScopeCallback(false);

            return false;
         }

         if (_threadDataContainer.ThreadData.ShouldThreadBeAnalyzed && !_propagatorScope.IsInsideAsyncLocalScope)
         {
            _propagatorScope.IsInThreadStaticScope = true;

            _telrarioMiniProfilerSensorProvider.TryEnterThreadStaticScopeCallback(true);

            return true;
         }

         _telrarioMiniProfilerSensorProvider.TryEnterThreadStaticScopeCallback(false);

         return false;
      }

      private void LeaveThreadStaticScope_Callback()
      {
         _telrarioMiniProfilerSensorProvider.LeaveThreadStaticScopeCallback();

         // Clears the thread-static flag unconditionally.
         _propagatorScope.IsInThreadStaticScope = false;
      }

      private void SetContainerDelegates()
      {
         // Each callback is stored under a fixed name; the order matters only in that a failure
         // stops the remaining registrations while earlier ones stay in place.
         try
         {
            _delegateHelper.CreateAndPopulateGetBoolDelegate("GetShouldRequestBeAnalyzedDelegate", GetShouldRequestBeAnalyzed_Callback);

            _delegateHelper.CreateAndPopulateGetBoolDelegate("TryEnterScopeDelegate", TryEnterAsyncLocalScope_Callback);
            _delegateHelper.CreateAndPopulateVoidDelegate("LeaveScopeDelegate", LeaveAsyncLocalScope_Callback);

            _delegateHelper.CreateAndPopulateGetBoolDelegate("TryEnterThreadStaticScopeDelegate", TryEnterThreadStaticScope_Callback);
            _delegateHelper.CreateAndPopulateVoidDelegate("LeaveThreadStaticScopeDelegate", LeaveThreadStaticScope_Callback);

            DataflowDelegate sensorDelegate = _delegateHelper.CreateAndPopulateDataflowDelegate("SensorEventDelegate", SensorDelegate_Callback, true);

            _delegateHelper.CreateAndPopulateDataflowWithReturnDelegate("SensorEventWithReturnDelegate", SensorWithReturnDelegate_Callback, true);

            SensorCallbackDelegate = sensorDelegate;


            // The ref-struct slice callback is registered only when the runtime helper reports
            // .NET Core.
            if (_runtimeUtil.NetCore)
            {
               _delegateHelper.CreateAndPopulateRefStructSliceDataflowDelegate("RefStructSliceSensorEventDelegate", RefStructSliceSensorDelegate_Callback, true);
            }
         }
         catch (InvalidCastException icException)
         {
            // The error is logged rather than thrown, so `Initialize` completes with the callbacks
            // that were registered before the failure.
            Logger.Error(icException,
                         "Could not set " + nameof(EventControllerCommon) + " delegate fields.  Application will not be analyzed.");
         }
         catch (DelegateHelperException helperException)
         {
            Logger.Error(helperException,
                         "Could not set " + nameof(EventControllerCommon) + " delegate fields.  Application will not be analyzed.");
         }
      }


      #region LOGGING_METHODS
      private void LogError(string ruleId,
                            object? returnObject,
                            object?[]? paramArray,
                            object? thisObject,
                            Instrumentation.Policy.Rule? rule,
                            Exception e)
      {
         // Disposed in the finally block on every path, including the early return below.
         var scope = _assessScopeHelper.StartScope();

         try
         {
            string uri;

            try
            {
               RequestData? requestData = _threadDataContainer.ThreadData.Request;
               uri = requestData is not null ? requestData.Uri : string.Empty;
            }
            catch (Exception aggregatedException)
            {
               // Combines the failure to read the request with the original exception, logs both
               // with an empty URI, and skips the detailed warning.
               AggregateException ae = new(aggregatedException, e);

               string uriInner = string.Empty;

               Logger.Error(ae, $"Error logging exception. (RuleID: '{ruleId}', URI: '{Log.Mask(uriInner)}')");

               return;
            }

            // The signature's return and class types go to `GetStringValueOfObject`, so a
            // `NameValueCollection` is logged by type name only.
            string returnValue = GetStringValueOfObject(returnObject, rule?.SigInfo?.ReturnType);

            string paramValues = string.Join(",", GetStringValueOfObject(paramArray, null));

            string thisValue = GetStringValueOfObject(thisObject, rule?.SigInfo?.ClassType);

            // The message is built by a lambda, so the values are formatted only if warnings are
            // enabled; each value is passed through `Log.Mask`.
            Logger
               .Warn(e,
                     () =>
                        "Unhandled Sensor Callback Exception. (RuleID: '" +
                        ruleId + "', Sig: '" + rule?.MethodSignature + "', " +
                        $"Request: '{Log.Mask(uri)}', " +
                        $"MethodCall Return: '{Log.Mask(returnValue)}', " +
                        $"MethodCall This: '{Log.Mask(thisValue)}', " +
                        $"MethodCall Params: '{Log.Mask(paramValues)}', " +
                        $"FullStack: {Log.Mask(e.StackTrace)})");
         }
         finally
         {
            scope.Dispose();
         }
      }

      /// <param name="typeName">Possibly null at times -- sniffed from rule info, can be null if out of sync</param>
      private static string GetStringValueOfObject(object? o, string? typeName = null)
      {
         if (o is null)
         {
            // Null values appear as the quoted text `'null'`.
            return "'null'";
         }

         if (typeName == "System.Collections.Specialized.NameValueCollection")
         {
            // Returns the type name instead of the collection's contents.
            return typeName;
         }

         // Do not remove
         // These are to prevent Logger.Error from accidentally reporting sensitive data when the payload is very large or
         // involves a recursive serialization (i.e. two objects referencing each other by property).
         // As this function is only called within an error handler already then it should not affect normal operations
         var stringValue = GetStringValueOfNonNullObject(o);
         // Longer results are cut to 1000 characters: a 5000-character value keeps its first 985
         // characters plus the 15-character marker.
         if (stringValue.Length > 1000)
         {
            stringValue = stringValue[..985] + "...TRUNCATED...";
         }
         return stringValue;
      }

      private static string GetStringValueOfNonNullObject(object o)
      {
         // String arrays are joined with commas and char arrays become one string.
         if (o is string[] os)
         {
            return "str[]{" + string.Join(",", os) + "}";
         }

         if (o is char[] oc)
         {
            return "char[]{" + new string(oc, 0, oc.Length) + "}";
         }

         if (o is object[] oo)
         {
            // Each element is rendered through `GetStringValueOfObject`, so nulls appear as
            // `'null'`, nested object arrays recurse, and each element is truncated on its own
            // before the whole array is truncated again.
            object[] son = oo;
            List<string> values = new();

            for (int i = 0; i < son.Length; i++)
            {
               object stringOnlyO = son[i];
               values.Add(GetStringValueOfObject(stringOnlyO));
            }

            return "obj[]{" + string.Join(",", values.ToArray()) + "}";
         }

         // Any other type uses its own `ToString`.
         return o.ToString();
      }
      #endregion
   }
}
