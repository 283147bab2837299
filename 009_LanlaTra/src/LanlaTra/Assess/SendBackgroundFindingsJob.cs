/*
 * Drains the queue of background findings on each background tick, hashes and converts every
 * finding for the current application, and sends them together as one Sensors_NewFinding message
 * on the message queue. The constructor registers SendFindings as the job delegate, and
 * SensorBackgroundThread calls it; the elapsed time it passes in is not used. Nothing is sent
 * until the sensor state has an application, so findings stay queued until then.
 */
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Assess.Reporting;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Sinks;
using NLog;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Assess
{
	public class SendBackgroundFindingsJob: SimpleSensorBackgroundJob
	{
		private readonly SensorsInitState sensorState;
		private readonly HashCalculator hashCalculator;
		private readonly BackgroundFindingsManager backgroundFindingsManager;
		private readonly VulnerabilityConverter vulnerabilityConverter;
		private readonly MessageQueue messageQueue;

		public SendBackgroundFindingsJob(SensorsInitState sensorState,
			HashCalculator hashCalculator,
			BackgroundFindingsManager backgroundFindingsManager,
			VulnerabilityConverter vulnerabilityConverter,
			MessageQueue messageQueue)
			: base(SensorBackgroundJobType.SendBackgroundFindingsJob)
		{
			this.sensorState = sensorState;
			this.hashCalculator = hashCalculator;
			this.backgroundFindingsManager = backgroundFindingsManager;
			this.vulnerabilityConverter = vulnerabilityConverter;
			this.messageQueue = messageQueue;

			DelegateMethod = SendFindings;
		}

		private void SendFindings(int elapsedMilliseconds)
		{
			ConcurrentQueue<FindingSensors> findings = backgroundFindingsManager.Findings;
			if (findings == null || sensorState.Application == null)
				return;

			var convertedTraces = new List<FindingDTM>();

			// Falls back to the physical path when the application has no name, and every
			// conversion in this pass gets the same name.
			string appName = sensorState.Application?.AppName ?? sensorState.Application?.PhysicalPath;
			while (backgroundFindingsManager.Findings.TryDequeue(out FindingSensors trace))
			{
				// The hash is stored before Convert runs, so the finding passed to the converter
				// already has its hash.
				trace.Hash = hashCalculator.Calculate(trace);
				convertedTraces.Add(vulnerabilityConverter.Convert(trace, appName));
			}

			// A pass that dequeued nothing sends no message, so idle ticks put nothing on the
			// queue.
			if (convertedTraces.Count > 0)
			{
				var message = new SensorMessage(
					ProfilerMessageType.Sensors_NewFinding,
					new FindingsMessageDTO
					{
						AppPath = sensorState.Application.PhysicalPath,
						ServerPath = sensorState.Application.ServerPath,
						Findings = convertedTraces
					}
				);

				Logging.LogDebug(() =>
					$"{nameof(SendBackgroundFindingsJob)}.{nameof(SendFindings)}: Sending {convertedTraces.Count} findings");

				messageQueue.EnqueueMessage(message);
			}
		}
	}
}
