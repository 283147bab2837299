/*
 * Drains the findings gathered by BackgroundFindingsManager, sets each finding's hash and converts
 * it, then sends all of them as one ADD_FINDINGS_REQUEST on the MessageQueue. It runs whenever the
 * background thread invokes its delegate. Until the sensor state has an application, findings stay
 * queued and nothing is sent.
 */
using DalteNo.Logs;
using DalteNo.Wrappers;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.Finding;
using LanlaTra.Assess.Reporting;
using LanlaTra.Assess.Reporting.Conversion;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Configurations;
using LanlaTra.Sensors;
using System.Collections.Generic;

namespace LanlaTra.Assess
{
    public class SendBackgroundFindingsJob : SimpleSensorBackgroundJob
    {
        private readonly SensorsInitState _sensorState;
        private readonly HashCalculator _hashCalculator;
        private readonly BackgroundFindingsManager _backgroundFindingsManager;
        private readonly VulnerabilityConverter _vulnerabilityConverter;
        private readonly MessageQueue _messageQueue;

        public SendBackgroundFindingsJob(SensorsInitState sensorState, HashCalculator hashCalculator, BackgroundFindingsManager backgroundFindingsManager, VulnerabilityConverter vulnerabilityConverter, MessageQueue messageQueue)
            : base(SensorBackgroundJobType.SendBackgroundFindingsJob)
        {
            _sensorState = sensorState;
            _hashCalculator = hashCalculator;
            _backgroundFindingsManager = backgroundFindingsManager;
            _vulnerabilityConverter = vulnerabilityConverter;
            _messageQueue = messageQueue;
            // The background thread calls SendFindings with elapsed milliseconds; this job ignores
            // that value and works on every tick.
            DelegateMethod = SendFindings;
        }

        /// <summary>
        /// Standard sized on thread job that sends findings if there are any ready.
        /// </summary>
        /// <param name="elapsedMs"></param>
        private void SendFindings(int elapsedMs)
        {
            // Returning while Application is null leaves the findings queued, so they go out on a
            // later tick once the application is known.
            if (_backgroundFindingsManager.Findings == null || _sensorState.Application == null)
            {
                return;
            }
            var findings = new List<FindingDTM>();
            // AppName is used when set; a null AppName falls back to PhysicalPath.
            var applicationName =
                _sensorState.Application?.AppName ?? _sensorState.Application?.PhysicalPath;

            // Dequeues until the queue is empty, including findings added while the loop runs, so
            // one tick can batch any number of findings.
            while (_backgroundFindingsManager.Findings.TryDequeue(out var finding))
            {
                // The hash is stored on the finding before conversion, so the converted DTM is
                // built from a finding that already carries it.
                finding.Hash = _hashCalculator.Calculate(finding);
                findings.Add(_vulnerabilityConverter.Convert(finding,applicationName));
            }

            // A tick that dequeued nothing sends no message.
            if (findings.Count > 0)
            {
                var msg = new SensorMessage(
                    ProfilerMessageType.ADD_FINDINGS_REQUEST, new FindingsMessageDTO
                    {
                        AppPath = _sensorState.Application.PhysicalPath,
                        ServerPath = _sensorState.Application.ServerPath,
                        Findings = findings
                    });

                Logging.LogDebug(() =>
                    $"{nameof(SendBackgroundFindingsJob)}.{nameof(SendFindings)}: Sending {findings.Count} findings");

                // EnqueueMessage also signals the background thread, so this message can be sent
                // without waiting for the next one-second timeout.
                _messageQueue.EnqueueMessage(msg);
            }
        }
    }
}
