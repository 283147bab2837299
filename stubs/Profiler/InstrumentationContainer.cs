// Stand-in for the native CLR profiler's managed part. The real profiler injects a container
// class whose public static delegate fields the agent fills (DelegateHelper, named by the setting
// agent.dotnet.secret.instrumentation_container_class) and rewrites each watched method to call
// them with the actionId it read from the instrumentation XML. Here the container is this class,
// and the host calls Sensor/Protect at each watched call, as the rewritten method would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Telrario.Profiler
{
    public static class InstrumentationContainer
    {
        /// <summary>The value of agent.dotnet.secret.instrumentation_container_class for this class.</summary>
        public const string AssemblyQualifiedName = "Telrario.Profiler.InstrumentationContainer, Telrario.Profiler.StandIn";

        // Set by the agent's InstrumentationState at start: whether this AppDomain is analyzed.
        public static bool IsAppDomainSetup;

        // Filled by the agent (field names as DelegateConstants names them; field types are the
        // profiler's own, bound by Delegate.CreateDelegate).
        public static Func<bool> GetShouldRequestBeAnalyzedDelegate;
        public static Func<bool> TryEnterScopeDelegate;
        public static Action LeaveScopeDelegate;
        public static Func<bool> TryEnterThreadStaticScopeDelegate;
        public static Action LeaveThreadStaticScopeDelegate;
        public static Func<bool> TryEnterProtectScopeDelegate;
        public static Action LeaveProtectScopeDelegate;
        public static Action<string, object, object, object[], object> SensorEventDelegate;
        public static Func<string, object, object, object[], object, object> SensorEventWithReturnDelegate;
        public static Action<string, long, long, int, int> RefStructSliceSensorEventDelegate;
        public static Action<string, object, object, object[], object> ProtectEventDelegate;
        public static Action<string, object, object, object[], object> ProtectAfterEventDelegate;
        public static Func<string, object, object, object[], object, object> ProtectValueTaskEventDelegate;
        public static Func<string, object, object, object[], object, object> GetWrappedTaskDelegate;
        public static Func<object, object> AzureFunctionsFunctionInvokerCreatedDelegate;
        // .NET Framework (System.Web) hooks: the threading and ASP.NET sensor plugins fill these.
        public static Action<object> HostThreadDelegate, ChildThreadDelegate;
        public static Action<object> AspnetEnterFillingFormCollectionDelegate, AspnetLeaveFillingFormCollectionDelegate,
            AspnetRenderControlEnterDelegate, AspnetRenderControlLeaveDelegate, AspnetAssociateWithCurrentThreadDelegate,
            AspnetWcfProcessMessageDelegate;
        public static Func<bool> StartAnalysisSkipDelegate;
        public static Action StopAnalysisSkipDelegate;

        [DllImport("TelrarioProfiler", EntryPoint = "CoreClrGetInstrumentationXml")]
        private static extern IntPtr GetInstrumentationXml();

#if NETCOREAPP
        static InstrumentationContainer()
        {
            NativeLibrary.SetDllImportResolver(typeof(InstrumentationContainer).Assembly, (name, assembly, path) =>
                name == "TelrarioProfiler"
                    ? NativeLibrary.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64", "native", "TelrarioProfiler.so"))
                    : IntPtr.Zero);
        }
#endif

        /// <summary>
        /// The actionIds the profiler gives a method, read from the instrumentation XML the agent
        /// handed it: the sensors (sources, propagators, triggers) and the protect hook methods.
        /// </summary>
        public static (List<string> Sensors, List<string> Protect) ActionIds(string signature)
        {
            var ptr = GetInstrumentationXml();
            if (ptr == IntPtr.Zero)
            {
                return (new List<string>(), new List<string>());
            }

            var text = Marshal.PtrToStringBSTR(ptr);
            Marshal.FreeBSTR(ptr);
            // The policy XML is followed by the config XML with no common root.
            var end = text.IndexOf("</instrumentation>", StringComparison.Ordinal);
            var root = XElement.Parse(end < 0 ? text : text.Substring(0, end + "</instrumentation>".Length));
            List<string> Ids(IEnumerable<XElement> methods) => methods
                .Where(m => (string)m.Attribute("signature") == signature)
                .Select(m => (string)m.Attribute("actionId")).Distinct().ToList();
            return (Ids(root.Elements("sensors").Elements("method")),
                    Ids(root.Elements("rasp").Elements("hook-methods").Elements("m")));
        }

        /// <summary>
        /// What the rewritten method does around the original body: the protect hooks first (an
        /// attack blocked in blocking mode throws from here), then the body, then the sensors with
        /// its return value.
        /// </summary>
        public static T Call<T>(string signature, object thisObject, object[] args, Func<T> body)
        {
            var (sensors, protect) = ActionIds(signature);
            foreach (var id in protect)
            {
                ProtectEventDelegate?.Invoke(id, null, thisObject, args, null);
            }

            var result = body();
            // The sensors run only when this call opens the agent's scope, so calls nested in
            // another watched call send none.
            if (sensors.Count > 0 && TryEnterScopeDelegate != null && TryEnterScopeDelegate())
            {
                try
                {
                    foreach (var id in sensors)
                    {
                        SensorEventDelegate?.Invoke(id, result, thisObject, args, null);
                    }
                }
                finally
                {
                    LeaveScopeDelegate?.Invoke();
                }
            }

            return result;
        }
    }
}
