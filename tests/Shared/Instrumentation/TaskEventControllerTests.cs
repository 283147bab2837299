using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect.MethodEventHandlers;
using Xunit;

namespace LanlaTra.Instrumentation.Tests
{
    /// <summary>
    /// A sensor event of a task-returning method, through the GetWrappedTaskDelegate field that
    /// TaskEventController has DelegateHelper fill, to the sensor callback.
    /// </summary>
    public class TaskEventControllerTests
    {
        /// <summary>
        /// Stands in for the container class the profiler injects.
        /// </summary>
        public static class TaskContainer
        {
            public static Func<string, object, object, object[], object, object> GetWrappedTaskDelegate;
        }

        /// <summary>
        /// The sensor callback that EventControllerCommon provides in the agent; records each event
        /// and whether it arrived inside the assess scope.
        /// </summary>
        private sealed class RecordingSensorCallback : ICallbackDelegateProvider
        {
            private readonly IPropagatorScope _scope;
            public readonly List<Tuple<string, object, bool>> Events = new List<Tuple<string, object, bool>>();

            public RecordingSensorCallback(IPropagatorScope scope)
            {
                _scope = scope;
            }

            public DataflowDelegate SensorCallbackDelegate =>
                (ruleId, returnObject, thisObject, paramArray, metadata) => Events.Add(Tuple.Create(ruleId, returnObject, _scope.IsInsideAsyncLocalScope));
        }

        /// <summary>
        /// Timings are not under test.
        /// </summary>
        private sealed class NoTimings : ITelrarioMiniProfilerSensorProvider
        {
            public TelrarioMiniProfiler Current { get; set; }
            public TelrarioMiniProfiler StartNew(string profilerName = null) => null;
            public void GetShouldRequestBeAnalyzedCallback(bool shouldRequestBeAnalyzed) { }
            public void TryEnterAsyncLocalScopeCallback(bool enteredScope) { }
            public void LeaveAsyncLocalScopeCallback() { }
            public void TryEnterThreadStaticScopeCallback(bool enteredScope) { }
            public void LeaveThreadStaticScopeCallback() { }
            public void TryEnterProtectScopeCallback(bool enteredScope) { }
            public void LeaveProtectScopeCallback() { }
            public void GetWrappedTaskDelegateCallback() { }
            public IDisposable SensorCallbackTimer(RuleActionPair pair) => null;
            public IDisposable SensorCallbackTimer(string ruleId, IMethodEnter methodEnter) => null;
            public IDisposable SensorCallbackTimer(string ruleId, IProtectAfterEventHandler afterEventHandler) => null;
            public void EventsObserved(int sourceCount, int propagationCount) { }
            public void VulnerabilitiesObserved(int count) { }
            public void InputObserved() { }
            public void SinkObserved() { }
            public void AttackObserved() { }
            public void LogPerformanceDiagnostics(TelrarioMiniProfiler profiler, bool inFlightTimings = false) { }
        }

        private readonly PropagatorScope _scope = new PropagatorScope();
        private readonly RecordingSensorCallback _callback;

        public TaskEventControllerTests()
        {
            _callback = new RecordingSensorCallback(_scope);
            var delegateHelper = new DelegateHelper(new TestConfiguration(new Dictionary<string, object>
            {
                ["agent.dotnet.secret.instrumentation_container_class"] = typeof(TaskContainer).AssemblyQualifiedName,
            }));
            new TaskEventController(_callback, _scope, new AssessScopeHelper(_scope), delegateHelper,
                new TestConfiguration(new Dictionary<string, object>()), new NoTimings()).Initialize();
        }

        [Fact]
        public async Task SourceTaskResult_ReachesTheSensorCallbackWhenTheTaskCompletes()
        {
            const string ruleId = "SourceRule System.Threading.Tasks.Task<System.String> System.Net.Http.HttpContent.ReadAsStringAsync()";
            var source = new TaskCompletionSource<string>();

            var wrapped = (Task<string>)TaskContainer.GetWrappedTaskDelegate(ruleId, source.Task, null, new object[0], null);
            Assert.Empty(_callback.Events);
            source.SetResult("tainted");

            Assert.Equal("tainted", await wrapped);
            var sensorEvent = Assert.Single(_callback.Events);
            Assert.Equal(ruleId, sensorEvent.Item1);
            Assert.Equal("tainted", sensorEvent.Item2);
        }

        [Fact]
        public void CallbackOfAnUnwrappedTask_RunsInsideTheAssessScope_UnlessAThreadStaticScopeIsOpen()
        {
            var task = Task.FromResult(true);

            TaskContainer.GetWrappedTaskDelegate("rule-1", task, null, new object[0], null);
            _scope.IsInThreadStaticScope = true;
            TaskContainer.GetWrappedTaskDelegate("rule-2", task, null, new object[0], null);
            _scope.IsInThreadStaticScope = false;

            Assert.Equal(new[] { true, false }, new[] { _callback.Events[0].Item3, _callback.Events[1].Item3 });
            Assert.False(_scope.IsInsideAsyncLocalScope);
        }
    }
}
