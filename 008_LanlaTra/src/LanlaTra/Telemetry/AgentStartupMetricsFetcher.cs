/*
 * Fetches profiler startup timings by calling a function exported from the profiler library and
 * deserializing its XML reply into AgentStartupTimings. The constructor only prepares a lazy
 * factory. The library path and export name are resolved, and the function pointer bound, on the
 * first FetchMetrics call. Each FetchMetrics call then invokes the export, copies and frees the
 * returned BSTR, and deserializes the text. Failures along the way are logged at debug level and
 * returned as null rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DalteNo;
using DalteNo.Logs;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Models;
using DalteNo.Utilities;
using LanlaTra.Profiler;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Telemetry
{
	/// <summary>
	/// Class provides an interface to communicate with the profiler's exported GetStartupTimings method.
	/// </summary>
	public class AgentStartupMetricsFetcher : IAgentStartupMetricsFetcher
	{
		/// <summary>
		/// Matches the export's signature: it takes no arguments and returns a pointer to a BSTR
		/// holding XML, or zero when there is no reply.
		/// </summary>
		private delegate nint GetStartupTimingsDelegate();

		private static readonly NLog.ILogger Logger =
			NLogManager.CreateLogger(nameof(AgentStartupMetricsFetcher));

		/// <summary>
		/// Bound at most once. A failed lookup caches null, so later FetchMetrics calls return null
		/// without trying to bind again.
		/// </summary>
		private readonly Lazy<GetStartupTimingsDelegate> _getStartupTimings;

		public AgentStartupMetricsFetcher(
			IRuntimeUtil runtimeUtil,
			IExportsHelper exportsHelper,
			IProfilerPathProvider profilerPathProvider)
		{
			_getStartupTimings = new Lazy<GetStartupTimingsDelegate>(() =>
			{
				// Bitness picks the library file and runtime kind picks the export name. For
				// example, a 64-bit .NET Framework process binds ClrGetStartupTimings from
				// Profiler64Path.
				var filepath = runtimeUtil.X64BitProcess
					? profilerPathProvider.Profiler64Path
					: profilerPathProvider.Profiler32Path;

				var methodName = runtimeUtil.NetFramework ? "ClrGetStartupTimings" : "CoreClrGetStartupTimings";

				try
				{
					var @delegate = exportsHelper.GetExportedMethodPointer<GetStartupTimingsDelegate>(filepath, methodName);
					Logger.Debug("GetStartupTimingsDelegate successfully populated for " + methodName + ".");
					return @delegate;
				}
				catch (Exception e)
				{
					Logger.Debug(e, "Failed to setup GetStartupTimingsDelegate: " + methodName);
					return null;
				}
			}, LazyThreadSafetyMode.ExecutionAndPublication);
		}

		public AgentStartupTimings FetchMetrics()
		{
			if (_getStartupTimings is null || _getStartupTimings.Value is null)
			{
				Logger.Debug("GetStartupTimings delegate is null, unable to continue");
				return null;
			}

			var responsePtr = _getStartupTimings.Value();
			if (responsePtr == IntPtr.Zero)
			{
				Logger.Debug("GetStartupTimings delegate received a null response from the Profiler");
				return null;
			}

			var startupTimingsXml = Marshal.PtrToStringBSTR(responsePtr);
			// The buffer is freed only after its text has been copied into startupTimingsXml,
			// because the string is read from this buffer.
			Marshal.FreeBSTR(responsePtr);

			Logger.Trace(() => "GetStartupTimings XML: '" + startupTimingsXml + "'");
			try
			{
				var startupTimings = XmlUtils.XmlDeserializeFromString<AgentStartupTimings>(startupTimingsXml);
				if (startupTimings is null)
				{
					Logger.Debug(() => "GetStartupTimings XML was not de-serialized: " + startupTimingsXml);
					return null;
				}

				// The validity flags only decide what gets logged. The object is returned even
				// when some timings are invalid, and callers check the flags themselves.
				if (startupTimings.ValidProfilerStartupTime)
				{
					Logger.Debug(() => $"ProfilerStartupTime: {startupTimings.ProfilerStartupTime:N0} ms");
				}

				if (startupTimings.ValidSensorInitializationTime)
				{
					Logger.Debug(() => $"SensorInitializationTime: {startupTimings.SensorInitializationTime:N0} ms");
				}

				if (startupTimings.ValidFirstRequestTime)
				{
					Logger.Debug(() => $"FirstRequestTime: {startupTimings.FirstRequestTime:N0} ms");
				}

				return startupTimings;
			}
			catch (Exception e)
			{
				Logger.Debug(e, "Failed to de-serialize GetStartupTimings XML");
			}

			return null;
		}
	}
}
