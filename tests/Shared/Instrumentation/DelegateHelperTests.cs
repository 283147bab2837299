using System;
using System.Collections.Generic;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Product.Protect;
using Xunit;

namespace LanlaTra.Instrumentation.Tests
{
    /// <summary>
    /// DelegateHelper fills the static delegate fields of the container class that the profiler injects;
    /// instrumented methods call those fields. The containers below stand in for the injected class: their
    /// fields use their own delegate types, as the injected ones do.
    /// </summary>
    public class DelegateHelperTests
    {
        public static class SensorContainer
        {
            public static Action<string, object, object, object[], object> SensorEventDelegate;
        }

        public static class EmptyContainer
        {
        }

        private static DelegateHelper HelperFor(Type container) =>
            new DelegateHelper(new TestConfiguration(new Dictionary<string, object>
            {
                ["agent.dotnet.secret.instrumentation_container_class"] = container.AssemblyQualifiedName,
            }));

        [Fact]
        public void SensorEventField_CallsTheCallback_SwallowsItsErrors_ButLetsABlockedAttackThrough()
        {
            var calls = new List<string>();
            Exception toThrow = null;
            HelperFor(typeof(SensorContainer)).CreateAndPopulateDataflowDelegate(DelegateConstants.SensorEventDelegate,
                (ruleId, returnObject, thisObject, paramArray, metadata) =>
                {
                    calls.Add(ruleId + ":" + paramArray[0]);
                    if (toThrow != null)
                    {
                        throw toThrow;
                    }
                });

            SensorContainer.SensorEventDelegate("rule-1", null, null, new object[] { "p0" }, null);
            toThrow = new InvalidOperationException("callback failure");
            SensorContainer.SensorEventDelegate("rule-2", null, null, new object[] { "p0" }, null);
            toThrow = new AttackBlockedException();

            Assert.Throws<AttackBlockedException>(() => SensorContainer.SensorEventDelegate("rule-3", null, null, new object[] { "p0" }, null));
            Assert.Equal(new[] { "rule-1:p0", "rule-2:p0", "rule-3:p0" }, calls);
        }

        [Fact]
        public void ContainerWithoutTheField_IsReportedAsDelegateHelperException()
        {
            var helper = HelperFor(typeof(EmptyContainer));

            Assert.Throws<DelegateHelperException>(() => helper.CreateAndPopulateVoidDelegate(DelegateConstants.LeaveScopeDelegate, () => { }));
        }
    }
}
