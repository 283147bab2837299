using System.IO;
using DalteNo.Logs;
using Xunit;

namespace Telrario.Agent.Tests.DalteNo
{
    public class LoggingTests
    {
        [Fact]
        public void Loggers_follow_the_configured_level()
        {
            var directory = Directory.CreateTempSubdirectory("dalteno-logs").FullName;
            NLogManager.ConfigureAndReload("tests", directory);
            var logger = NLogManager.CreateLogger("LoggingTests");

            NLogManager.ReconfigureLogLevelAndReload("ERROR");
            Assert.False(logger.IsWarnEnabled);
            Assert.True(logger.IsErrorEnabled);

            NLogManager.ReconfigureLogLevelAndReload("DEBUG");
            Assert.True(logger.IsDebugEnabled);
            Assert.False(logger.IsTraceEnabled);
        }

        [Fact]
        public async System.Threading.Tasks.Task Closing_a_scope_ignores_a_scope_a_child_flow_still_holds_open()
        {
            var before = CorrelationIdContext.Current;
            var childOpened = new System.Threading.ManualResetEventSlim();
            var parentClosed = new System.Threading.ManualResetEventSlim();
            System.Threading.Tasks.Task child;
            using (LoggingContext.CreateCorrelationScopeWithId(new CorrelationId(1)))
            {
                child = System.Threading.Tasks.Task.Run(() =>
                {
                    using (LoggingContext.CreateCorrelationScopeWithId(new CorrelationId(2)))
                    {
                        childOpened.Set();
                        parentClosed.Wait(5000);
                    }
                });
                Assert.True(childOpened.Wait(5000));
            }

            var after = CorrelationIdContext.Current;
            parentClosed.Set();
            await child;
            Assert.Equal(before, after);
        }

        [Fact]
        public void Repeated_message_filter_lets_through_lines_of_one_template_with_other_values()
        {
            var filter = new global::DalteNo.Logs.Internal.RepeatedMessageFilter();
            NLog.Filters.FilterResult Check(int value) =>
                filter.CheckImplementation(new NLog.LogEventInfo(NLog.LogLevel.Info, "L", null, "Item {0}", new object[] { value }));

            Check(1);
            Check(2);

            Assert.Equal(NLog.Filters.FilterResult.Neutral, Check(3));
        }
    }
}
