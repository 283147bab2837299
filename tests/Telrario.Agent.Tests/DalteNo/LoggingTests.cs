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
    }
}
