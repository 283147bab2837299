/*
 * Counts RASP attack events per attacker source and rule, and keeps a limited number of samples of
 * each kind. Each record goes into the activity that ApplicationActivityTracker holds for the
 * current remote and forwarded address. That activity has one bucket per outcome: blocked, blocked
 * at perimeter, exploited and ineffective. Each bucket counts attacks in total and per second
 * since its start. It keeps samples only while its total stays below a limit read from config, and
 * Reconfigure rereads these limits.
 */
using System;
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Sensors.ApplicationActivity;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors;

namespace LanlaTra.Sensors.Rasp
{
	public sealed class RaspSampleRecorder
	{
		private readonly SensorsInitState _sensorInitState;
		private readonly IRequestContext _requestContext;
		private readonly IProtectLogsManager _protectLogs;

		/// <summary>
		/// Per-bucket sample limits, read from config in SetProperties.
		/// </summary>
		private int INEFFECTIVE_SAMPLES_PER_PERIOD;
		private int BLOCKED_SAMPLES_PER_PERIOD;
		private int BLOCKED_AT_PERIMETER_SAMPLES_PER_PERIOD;
		private int EXPLOITED_SAMPLES_PER_PERIOD;

		internal RaspSampleRecorder(Config config, SensorsInitState sensorInitState, IRequestContext requestContext, IProtectLogsManager protectLogsManager)
		{
			_sensorInitState = sensorInitState;
			_requestContext = requestContext;
			_protectLogs = protectLogsManager;
			SetProperties(config);
		}

		private void SetProperties(Config config)
		{
			INEFFECTIVE_SAMPLES_PER_PERIOD = config.GetIntValue("protect.samples.probed");
			BLOCKED_SAMPLES_PER_PERIOD = config.GetIntValue("protect.samples.blocked");
			BLOCKED_AT_PERIMETER_SAMPLES_PER_PERIOD = config.GetIntValue("protect.samples.blocked_at_perimeter");
			EXPLOITED_SAMPLES_PER_PERIOD = config.GetIntValue("protect.samples.blocked_at_perimeter");
		}

		public void Reconfigure(Config config)
		{
			SetProperties(config);
		}

		public void RecordSample(string ruleId, RaspRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef = true)
		{
			// The request and stack are filled in only when the caller left them null, so callers
			// can supply their own.
			if (sample.Request == null)
				sample.Request = _requestContext.Current.CreateHttpRequestDTMFromContext(_sensorInitState.Application);

			if (sample.Stack == null)
				sample.Stack = StackTraceHelper.GenerateRaspStackTrace();

			// Blocked is derived from the result and overwrites any value the caller set.
			// Exploited yields false.
			sample.Blocked = attackResult == RuleAttackResult.Blocked || attackResult == RuleAttackResult.BlockedOnEntry;

			if (logToCef)
				_protectLogs.LogSuccessfulAttack(ruleId, sample);

			Logging.Log(LoggingLevel.Trace, () => $"Recording sample in {attackResult}: {JsonUtil.SerializeObject(sample)}");

			var source = BuildAttackerSource();
			var ruleActivity = GetProtectionRuleActivity(ruleId, source);

			switch (attackResult)
			{
				case RuleAttackResult.Blocked:
					AddAttack(ruleActivity.Blocked);
					// AddAttack has already raised Total before this comparison, so the count
					// includes the current attack.
					if (ruleActivity.Blocked.Total < BLOCKED_SAMPLES_PER_PERIOD)
					{
						// Samples is a plain list shared across requests, so each add is
						// serialized with the lock for its bucket kind.
						lock (sampleSyncBlocked)
						{
							ruleActivity.Blocked.Samples.Add(sample);
						}
					}
					break;

				case RuleAttackResult.BlockedOnEntry:
					AddAttack(ruleActivity.BlockedAtPerimeter);
					if (ruleActivity.BlockedAtPerimeter.Total < BLOCKED_AT_PERIMETER_SAMPLES_PER_PERIOD)
					{
						lock (sampleSyncBlockedEntry)
						{
							ruleActivity.BlockedAtPerimeter.Samples.Add(sample);
						}
					}
					break;

				case RuleAttackResult.Exploited:
					AddAttack(ruleActivity.Exploited);
					if (ruleActivity.Exploited.Total < EXPLOITED_SAMPLES_PER_PERIOD)
					{
						lock (sampleSyncExploited)
						{
							ruleActivity.Exploited.Samples.Add(sample);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Records an attack that was seen but was not effective. It logs the attack, counts it
		/// under Ineffective and samples it within the probed limit. Unlike RecordSample, the
		/// sample carries no stack.
		/// </summary>
		public void RecordObservedAttempt(IInputAwareRaspRule rule, UserInputDTM userInput)
		{
			_protectLogs.LogAttemptedAttack(rule.Id, userInput);

			var source = BuildAttackerSource();
			var ruleActivity = GetProtectionRuleActivity(rule.Id, source);
			AddAttack(ruleActivity.Ineffective);
			if (ruleActivity.Ineffective.Total < INEFFECTIVE_SAMPLES_PER_PERIOD)
			{
				var sample = new RaspRuleSampleDTM
				{
					Input = userInput,
					Request = _requestContext.Current.CreateHttpRequestDTMFromContext(_sensorInitState.Application),
					Timestamp = new RaspRuleSampleTimestamp(userInput.Time),
				};

				lock (sampleSyncIneffective)
				{
					ruleActivity.Ineffective.Samples.Add(sample);
				}
			}
		}

		private object sampleSyncBlocked = new object();
		private object sampleSyncBlockedEntry = new object();
		private object sampleSyncExploited = new object();
		private object sampleSyncIneffective = new object();

		private static void AddAttack(RuleEventsDTM eventList)
		{
			eventList.Total += 1;
			// Seconds since the bucket start, truncated. An attack 5.7 seconds after StartTime
			// lands on key 5.
			var now = (long)(DateTime.UtcNow - eventList.StartTime).TotalSeconds;
			// AddOrUpdate starts a new second at 1 or adds one to an existing count.
			eventList.AttackTimeMap.AddOrUpdate(now, 1, (key, oldValue) => oldValue + 1);
		}

		private static ProtectionRuleActivity GetProtectionRuleActivity(string ruleId, AttackerSource source)
		{
			var activity = ApplicationActivityTracker.Instance.GetDefendActivityForSource(source);
			// The rule's activity is created on first use for this source, and later calls return
			// the same instance.
			return activity.ActivityByRule.GetOrAdd(ruleId, value => GetNewProtectionRuleActivity());
		}

		private static ProtectionRuleActivity GetNewProtectionRuleActivity()
		{
			// One timestamp is shared by the activity and its four buckets, so their per-second
			// keys line up.
			var now = DateTime.UtcNow;
			return new ProtectionRuleActivity
			{
				Blocked = BuildRuleEvents(now),
				BlockedAtPerimeter = BuildRuleEvents(now),
				Exploited = BuildRuleEvents(now),
				Ineffective = BuildRuleEvents(now),
				StartTime = now
			};
		}

		private static RuleEventsDTM BuildRuleEvents(DateTime startTime)
		{
			return new RuleEventsDTM
			{
				AttackTimeMap = RaspManager.Instance.DataStructureFactory.BuildConcurrentDictionary<long, int>(),
				Samples = new List<RaspRuleSampleDTM>(),
				Total = 0,
				StartTime = startTime
			};
		}

		private static AttackerSource BuildAttackerSource()
		{
			// The source is taken from the current RASP context, not from the sample's request.
			var context = RaspManager.Instance.CurrentContext;
			return new AttackerSource { IP = context.RemoteIp, xForwardedFor = context.XForwardedForIp };
		}
	}
}
