using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JalveMex.Product.Assess.RouteCoverage.AzureFunctions;
using Microsoft.Azure.WebJobs;
using Microsoft.Azure.WebJobs.Host.Executors;
using Telrario;
using Telrario.Profiler;
using Xunit;

namespace Microsoft.Azure.WebJobs.Host.Executors
{
    /// <summary>The host's invoker interface, internal to Microsoft.Azure.WebJobs.Host; the agent binds it by name.</summary>
    internal interface IFunctionInvokerEx : IFunctionInvoker
    {
        object CreateInstance(IFunctionInstanceEx functionInstance);
    }
}

namespace JalveMex.Tests
{
    /// <summary>
    /// The Azure Functions host's and the profiler's part, on the agent that NetCoreExampleFixture
    /// starts as in an in-process Azure Functions host: the host creates the invoker of a function,
    /// the profiler hands [invoker, method] to the container's delegate and the host invokes what
    /// comes back with the message.
    /// </summary>
    public partial class NetCoreExampleTests
    {
        [Fact]
        public void A_service_bus_message_reaching_a_sql_command_gives_a_finding_with_the_function_route()
        {
            var connection = Environment.GetEnvironmentVariable("AzureWebJobsOrdersBus");
            Environment.SetEnvironmentVariable("AzureWebJobsOrdersBus", "Endpoint=sb://localhost/;SharedAccessKeyName=listen;SharedAccessKey=key");
            try
            {
                var wrapper = Assert.IsAssignableFrom<ITelrarioFunctionInvokerEx>(InvokerFor(nameof(Functions.Orders)));
                Assert.Equal(new[] { "message" }, wrapper.ParameterNames);
                // A message arrives as a new string (the agent leaves interned strings untainted).
                var message = string.Concat("SELECT * FROM Orders WHERE Id = ", Environment.ProcessId.ToString(), " OR 1=1");
                wrapper.InvokeAsync(null, new object[] { message }).GetAwaiter().GetResult();
            }
            finally
            {
                Environment.SetEnvironmentVariable("AzureWebJobsOrdersBus", connection);
            }

            // The function's route: "Azure Functions: <function name>/<entry point>".
            var route = "Azure Functions: Orders/" + typeof(Functions).FullName + ".Orders";
            Assert.True(_app.Received("/traces", m => (string)m["body"]?["ruleId"] == "sql-injection" && (string)m["body"]["properties"]?["route-signature"] == route),
                "sql-injection trace on the function's route");
        }

        [Fact]
        public void A_function_with_another_trigger_is_left_unwrapped()
        {
            Assert.Null(InvokerFor(nameof(Functions.Manual)));
        }

        [Fact]
        public void A_function_type_named_with_its_assembly_is_resolved()
        {
            var type = typeof(Functions);
            Assert.Equal(type, new FunctionTypeProvider().Resolve(new[] { type.Assembly }, type.FullName + ", " + type.Assembly.GetName().Name));
        }

        private static object InvokerFor(string function)
        {
            var method = typeof(Functions).GetMethod(function);
            return InstrumentationContainer.AzureFunctionsFunctionInvokerCreatedDelegate(new object[] { new HostInvoker(method), method });
        }

        private static class Functions
        {
            [FunctionName("Orders")]
            public static void Orders([ServiceBusTrigger("orders", Connection = "OrdersBus")] string message) =>
                InstrumentationContainer.Call("void System.Data.SqlClient.SqlCommand..ctor(System.String)", null, new object[] { message }, () => new SqlCommand(message));

            [FunctionName("Manual"), NoAutomaticTrigger]
            public static void Manual(string message)
            {
            }
        }

        /// <summary>The host's invoker of a static function.</summary>
        private sealed class HostInvoker : IFunctionInvokerEx
        {
            private readonly MethodInfo _method;

            public HostInvoker(MethodInfo method) => _method = method;

            public IReadOnlyList<string> ParameterNames => _method.GetParameters().Select(p => p.Name).ToList();

            public object CreateInstance() => null;

            public object CreateInstance(IFunctionInstanceEx functionInstance) => null;

            public Task<object> InvokeAsync(object instance, object[] arguments) => Task.FromResult(_method.Invoke(instance, arguments));
        }
    }
}
