/*
 * Records one Protect sample for a rule outcome. It first completes the sample, filling in a
 * missing request, sanitizing the attack input and adding a stack trace if none is set, then
 * optionally writes a CEF log entry. It then finds the activity for the attacker and rule in the
 * application activity tracker and adds to that outcome's counter. The sample itself is stored
 * only while the counter stays within the limit for that outcome. The limits come from
 * configuration in the constructor and are read again on every ConfigChanged event until Dispose
 * unsubscribes.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Serialization;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Shared;
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Samples are a list of recordings of attacks captured by rules
    /// </summary>
    public sealed class ProtectSampleRecorder : IProtectSampleRecorder, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectSampleRecorder");
        /// <summary>
        /// This single empty instance is passed to the tracker whenever a sample arrives with no
        /// ProtectContext, so all such samples are looked up with the same source object.
        /// </summary>
        private static readonly AttackerSource MissingContextAttackerSource = new AttackerSource();
        private readonly IConfiguration _config;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IRequestDataConverter _requestConverter;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        // How many ineffective samples are recorded
        private int _ineffectiveSamplesPerPeriod;

        // How many exploited and blocked on page samples are recorded
        private int _blockedSamplesPerPeriod;
        /// <summary>
        /// These limits are read from the protect.samples.* keys in Configure and are compared
        /// against each outcome's running Total.
        /// </summary>
        private int _blockedAtPerimeterSamplesPerPeriod;
        private int _exploitedSamplesPerPeriod;
        private int _suspiciousSamplesPerPeriod;

        /// <summary>
        /// There is one lock per outcome for the whole recorder, not one per attacker or per rule,
        /// so adds to the same outcome list of different rules also wait on each other.
        /// </summary>
        private readonly object _sampleSyncBlocked = new object();
        private readonly object _sampleSyncBlockedEntry = new object();
        private readonly object _sampleSyncExploited = new object();
        private readonly object _sampleSyncSuspicious = new object();
        private readonly object _sampleSyncIneffective = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public ProtectSampleRecorder(
            IConfiguration config,
            IProtectLogsManager protectLogsManager,
            IStackTraceProvider stackTraceProvider,
            IApplicationActivityTracker applicationActivityTracker,
            IRequestDataConverter requestConverter,
            IProtectDataSanitizer protectDataSanitizer)
        {
            _config = config;
            _protectLogs = protectLogsManager;
            _stackTraceProvider = stackTraceProvider;
            _applicationActivityTracker = applicationActivityTracker;
            _requestConverter = requestConverter;
            _protectDataSanitizer = protectDataSanitizer;

            // Configure runs in the constructor so that the limits are set before the first sample
            // is recorded. The handler added here is removed in Dispose.
            _config.ConfigChanged += OnConfigChanged;
            Configure();
        }

        private void OnConfigChanged(object
                                         sender, ConfigValuesChangedEventArgs e)
        {
            Configure();
        }

        private void Configure()
        {
            _ineffectiveSamplesPerPeriod = _config.GetIntValue("protect.samples.probed");
            _blockedSamplesPerPeriod = _config.GetIntValue("protect.samples.blocked");
            _blockedAtPerimeterSamplesPerPeriod = _config.GetIntValue("protect.samples.blocked_at_perimeter");
            _exploitedSamplesPerPeriod = _config.GetIntValue("protect.samples.exploited");
            _suspiciousSamplesPerPeriod = _config.GetIntValue("protect.samples.suspicious");
        }

        /// <param name="sample">Singular sample or Sample with Input but not Request</param>
        public void RecordSample(
            ProtectInfo protectInfo,
            string ruleId,
            ProtectRuleSampleDTM sample,
            RuleAttackResult attackResult,
            bool logToCef)
        {
            // The request is built only when the sample has none and request data exists. It
            // receives the raw Input, because sanitization happens in the next step.
            if (sample.Request == null && protectInfo.RequestData != null)
            {
                sample.Request =
                    _requestConverter.ConvertToHttpRequestDTM(
                        protectInfo.RequestData,
                        protectInfo.RequestActivity,
                        sample.Input);
            }

            if (sample.Input != null)
            {
                // From here on, the logs, the trace output and the stored sample all carry the
                // sanitized input.
                sample.Input = _protectDataSanitizer.SanitizeAttackVector(sample.Input);
            }

            // A stack trace that the caller has already set is kept, and one is generated only
            // when Stack is null.
            sample.Stack ??= _stackTraceProvider.GenerateProtectStackTrace();

            // Blocked is true for Blocked and BlockedOnEntry only. Exploited, Suspicious and
            // Ineffective samples are marked not blocked.
            sample.Blocked = attackResult is RuleAttackResult.Blocked or RuleAttackResult.BlockedOnEntry;

            if (logToCef)
            {
                // Exploited goes to the same successful attack log as the two blocked outcomes,
                // and the outcome value is passed along to tell them apart. An outcome not listed
                // here writes no log entry.
                switch (attackResult)
                {
                    case RuleAttackResult.Ineffective:
                        _protectLogs.LogAttemptedAttack(ruleId, sample.Input, protectInfo);
                        break;
                    case RuleAttackResult.Exploited:
                    case RuleAttackResult.Blocked:
                    case RuleAttackResult.BlockedOnEntry:
                        _protectLogs.LogSuccessfulAttack(ruleId, sample.Input, attackResult, protectInfo);
                        break;
                    case RuleAttackResult.Suspicious:
                        _protectLogs.LogSuspiciousAttack(ruleId, sample.Input, protectInfo);
                        break;
                }
            }

            Logger.Trace(() =>
                $"{ruleId} - recording sample in {attackResult}: {JsonUtil.SerializeObjectSafelyForLogging(sample)}");

            // Find the rule activity by attacker and ruleId
            var ruleActivity = GetProtectionRuleActivity(protectInfo.ProtectContext, ruleId);

            // Total counts every attack, even past the limit, but a sample is stored only while
            // the new total does not exceed the limit. For example, with a limit of 3, totals 1 to
            // 3 store samples, and the fourth and later attacks are only counted. Each outcome has
            // its own lock, which guards only the Samples.Add for that outcome.
            switch (attackResult)
            {
                case RuleAttackResult.Blocked:
                    // With a limit of 0, every blocked attack adds to Total but no sample is ever
                    // stored. The counter is updated outside the lock.
                    ruleActivity.Blocked.Total += 1;
                    if (ruleActivity.Blocked.Total > _blockedSamplesPerPeriod)
                    {
                        break;
                    }

                    lock (_sampleSyncBlocked)
                    {
                        ruleActivity.Blocked.Samples.Add(sample);
                    }

                    break;
                case RuleAttackResult.BlockedOnEntry:
                    ruleActivity.BlockedAtPerimeter.Total += 1;
                    if (ruleActivity.BlockedAtPerimeter.Total > _blockedAtPerimeterSamplesPerPeriod)
                    {
                        break;
                    }

                    lock (_sampleSyncBlockedEntry)
                    {
                        ruleActivity.BlockedAtPerimeter.Samples.Add(sample);
                    }

                    break;
                case RuleAttackResult.Exploited:
                    ruleActivity.Exploited.Total += 1;
                    if (ruleActivity.Exploited.Total > _exploitedSamplesPerPeriod)
                    {
                        break;
                    }

                    lock (_sampleSyncExploited)
                    {
                        ruleActivity.Exploited.Samples.Add(sample);
                    }

                    break;
                case RuleAttackResult.Suspicious:
                    ruleActivity.Suspicious.Total += 1;
                    if (ruleActivity.Suspicious.Total > _suspiciousSamplesPerPeriod)
                    {
                        break;
                    }

                    lock (_sampleSyncSuspicious)
                    {
                        ruleActivity.Suspicious.Samples.Add(sample);
                    }

                    break;

                // Ineffective results use the limit read from the protect.samples.probed key.
                case RuleAttackResult.Ineffective:
                    ruleActivity.Ineffective.Total += 1;
                    if (ruleActivity.Ineffective.Total > _ineffectiveSamplesPerPeriod)
                    {
                        break;
                    }

                    lock (_sampleSyncIneffective)
                    {
                        ruleActivity.Ineffective.Samples.Add(sample);
                    }

                    break;
            }
        }

        /// <summary>
        /// Identifies the attacker by its remote IP and the first forwarded address only, using the
        /// shared empty source when there is no context. It then returns the per rule activity from
        /// the tracker, creating it on first use.
        /// </summary>
        private ProtectionRuleActivity GetProtectionRuleActivity(IProtectContext protectContext, string ruleId)
        {
            var attacker = protectContext != null
                ? new AttackerSource
                {
                    IP = protectContext.RemoteIpAddress?.ToString(),
                    XForwardedFor = protectContext.ForwardedIpAddresses.Count > 0
                        ? protectContext.ForwardedIpAddresses[0].ToString()
                        : null
                }
                : MissingContextAttackerSource;

            return _applicationActivityTracker
                .GetProtectActivityForSource(attacker)
                .ActivityByRule
                .GetOrAdd(ruleId, value => GetNewProtectionRuleActivity());
        }

        /// <summary>
        /// Builds an activity whose five outcome buckets each start with an empty sample list, a
        /// Total of 0 and the same UTC start time as the activity itself.
        /// </summary>
        private ProtectionRuleActivity GetNewProtectionRuleActivity()
        {
            var now = DateTime.UtcNow;

            RuleEventsDTM BuildRuleEvents(DateTime time)
            {
                return new RuleEventsDTM
                {
                    Samples = new List<ProtectRuleSampleDTM>(),
                    Total = 0,
                    StartTime = time
                };
            }

            return new ProtectionRuleActivity
            {
                Blocked = BuildRuleEvents(now),
                BlockedAtPerimeter = BuildRuleEvents(now),
                Exploited = BuildRuleEvents(now),
                Suspicious = BuildRuleEvents(now),
                Ineffective = BuildRuleEvents(now),
                StartTime = now
            };
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
