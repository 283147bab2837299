/*
 * Runs a background loop that pulls probe items from a queue, scores each input, and records a
 * sample for those judged an attack signature or worth watching. Scoring goes through an AgentLib
 * instance when the feature flag enables it and creation succeeds; otherwise it goes through the
 * rule's own ProbeAnalysisEvaluation. The library is set up once, lazily, on the first Process
 * call, and that outcome then applies to every later item.
 */
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;
using Telrario.AgentLib;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Rules;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Config;

namespace LanlaTra.Product.Protect.Probes
{
	public class ProbeAnalysisProcessingServer : IProcessingServer
	{
		public string Name { get; } = "ProbeAnalysisProcessingServer";
		private readonly IProbeAnalysisQueue _probeAnalysisQueue;
		private readonly IProtectAgentLibWrapperFactory _protectLibFactory;
		private readonly IRequestDataConverter _requestConverter;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IConfiguration _config;
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ProbeAnalysisProcessingServer");
		private IProtectAgentLib _protectLib;
		/// <summary>
		/// Set after the first InitializeAgentLib pass whatever its outcome, so a disabled or
		/// failed library is never tried again.
		/// </summary>
		private bool _agentLibInitializationAttempted = false;

		public ProbeAnalysisProcessingServer(IProbeAnalysisQueue probeAnalysisQueue, IConfiguration config, IProtectAgentLibWrapperFactory protectLibFactory, IRequestDataConverter requestConverter, IProtectSampleRecorder sampleRecorder)
		{
			_probeAnalysisQueue = probeAnalysisQueue;
			_config = config;
			_protectLibFactory = protectLibFactory;
			_requestConverter = requestConverter;
			_sampleRecorder = sampleRecorder;
		}

		private void InitializeAgentLib()
		{
			if (!_agentLibInitializationAttempted)
			{
				if (_config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib"))
				{
					Logger.Debug($"Probe analysis configured to use AgentLib.");
					if (!_protectLibFactory.TryCreate(out _protectLib))
					{
						Logger.Warn("Failed to create AgentLib. Probe analysis will use agent analysis.");
						// Null here sends every item down the rule-evaluation branch in Process.
						_protectLib = null;
					}
				}
				_agentLibInitializationAttempted = true;
			}
		}

		public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
		{
			if (!_config.GetBoolValue("protect.enable"))
			{
				Logger.Debug("Probe analysis will shutdown because protect is not enabled.");
				// No items are dequeued in this case; Process returns after asking the context to
				// stop this server.
				processingServerContext.ShutdownProcessingServer();
			}
			else
			{
				InitializeAgentLib();

				while (!cancellationToken.IsCancellationRequested)
				{
					// Waits until an item is available; items with a null or empty input value are
					// dropped without evaluation.
					var item = await _probeAnalysisQueue.Dequeue(cancellationToken);
					if (item.Input.Value != null && !string.IsNullOrEmpty(item.Input.Value))
					{
						if (_protectLib != null)
						{
							var ruleType = AgentLibHelper.ConvertRuleTypes(item.Rule.Id);
							var inputType = AgentLibHelper.ConvertInputType(item.Input.Type);
							var shouldRecord = false;
							// Results are scanned in order; the first one decoding to an attack
							// signature or worth watching records the item and ends the scan, so
							// one item yields at most one sample.
							foreach (var result in _protectLib.EvaluateInput(item.Input.Value, inputType, ruleType, EvalOptions.None))
							{
								var evalResult = AgentLibHelper.DecodeResult(result.Score);
								switch (evalResult)
								{
									case EvaluationResult.MATCHED_ATTACK_SIGNATURE:
									case EvaluationResult.WORTH_WATCHING:
										shouldRecord = true;
										break;
								}

								if (shouldRecord)
								{
									RecordProbe(item);
									break;
								}
							}
						}
						else
						{
							// A null result leaves evalResult null, which matches neither pattern,
							// so nothing is recorded.
							var result = item.Rule.ProbeAnalysisEvaluation(item.Input, item.Request, item.ContentType, item.Stack);
							var evalResult = result?.Result;
							if (evalResult is EvaluationResult.MATCHED_ATTACK_SIGNATURE or EvaluationResult.WORTH_WATCHING)
							{
								RecordProbe(item);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Masking is applied to the request before it is stored, and the sample is marked
		/// Ineffective with no details, an empty ProtectInfo and the input's own time as its
		/// timestamp.
		/// </summary>
		private void RecordProbe(ProbeAnalysisInformation item)
		{
			var maskedRequest = _requestConverter.ApplyMasking(item.Request, item.Input, item.ContentType);
			_sampleRecorder.RecordSample(new ProtectInfo(null,null,null), item.Rule.Id, new ProtectRuleSampleDTM
			{
				Request = maskedRequest,
				Details = null, // no details for probes
				Stack = item.Stack,
				Input = item.Input,
				Timestamp = new ProtectRuleSampleTimestamp(item.Input.Time),
			},
				RuleAttackResult.Ineffective,
				true);
		}
	}
}
