using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Events;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Common.Events;
using LanlaTra.ApplicationActivity;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Utils;
using NLog;

namespace LanlaTra.Protect
{
    /// <summary>
    /// This class records that a given rule is triggered.
    /// </summary>
    public sealed class ProtectSampleRecorder : IProtectSampleRecorder, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectSampleRecorder");

        /// <summary>
        /// The object to lock when adding sample to blocked event.
        /// </summary>
        private readonly object _sampleSyncBlocked = new object();

        /// <summary>
        /// The object to lock when adding sample to blocked-at-entry event.
        /// </summary>
        private readonly object _sampleSyncBlockedEntry = new object();

        /// <summary>
        /// The object to lock when adding sample to exploited event.
        /// </summary>
        private readonly object _sampleSyncExploited = new object();

        /// <summary>
        /// The object to lock when adding sample to ineffective event.
        /// </summary>
        private readonly object _sampleSyncIneffective = new object();

        /// <summary>
        /// The object to lock when adding sample to suspicious event.
        /// </summary>
        private readonly object _sampleSyncSuspicious = new object();

        /// <summary>The configuration service.</summary>
        private readonly IConfiguration _config;

        /// <summary>Event that writes to CEF File</summary>
        private readonly IProtectLogsManager _protectLogs;

        /// <summary>The stack trace provider.</summary>
        private readonly IStackTraceProvider _stackTraceProvider;

        /// <summary>Tracker of attack attempts.</summary>
        private readonly IApplicationActivityTracker _applicationActivityTracker;

        /// <summary>The request converter.</summary>
        private readonly IRequestDataConverter _requestConverter;

        /// <summary>The Protect data sanitizer service.</summary>
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        
        /// <summary>
        /// The number of samples recorded per ineffective event per period.
        /// </summary>
        private int _ineffectiveSamplesPerPeriod;

        /// <summary>
        /// The number of samples recorded per blocked event per period.
        /// </summary>
        private int _blockedSamplesPerPeriod;

        /// <summary>
        /// The number of samples recorded per blocked-at-perimeter event per period.
        /// </summary>
        private int _blockedAtPerimeterSamplesPerPeriod;

        /// <summary>
        /// The number of samples recorded per exploited event per period.
        /// </summary>
        private int _exploitedSamplesPerPeriod;

        /// <summary>
        /// The number of samples recorded per suspicison event per period.
        /// </summary>
        private int _suspiciousSamplesPerPeriod;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtectSampleRecorder" />
        /// class.
        /// </summary>
        /// <param name="config">The configuration service.</param>
        /// <param name="protectLogsManager">The protect logs manager singleton.</param>
        /// <param name="stackTraceProvider">The stack trace provider.</param>
        /// <param name="applicationActivityTracker">Tracker of attack attempts.</param>
        /// <param name="requestConverter">The request converter.</param>
        /// <param name="protectDataSanitizer">The Protect data sanitizer service.</param>
        public ProtectSampleRecorder(
            IConfiguration config,
            IProtectLogsManager protectLogsManager,
            IStackTraceProvider stackTraceProvider,
            IApplicationActivityTracker applicationActivityTracker,
            IRequestDataConverter requestConverter,
            IProtectDataSanitizer protectDataSanitizer)
        {
            _config = config;

            _stackTraceProvider = stackTraceProvider;
            _protectLogs = protectLogsManager;
            _applicationActivityTracker = applicationActivityTracker;
            _requestConverter = requestConverter;
            _protectDataSanitizer = protectDataSanitizer;

            Configure();

            // Subscribed only after the initial Configure, so the limits are set before any change
            // arrives.
            _config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Called when the user changes configuration on TeamServer.
        /// Note: this is called by the runtime on a different thread!
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event.</param>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            Configure();
        }

        private void Configure()
        {
            // Reloaded on the config-change thread, one field at a time and without a lock, so a
            // concurrent reader may see some old and some new limits. The "probed" key sets the
            // Ineffective limit.
            _ineffectiveSamplesPerPeriod = _config.GetIntValue("protect.samples.probed");
            _exploitedSamplesPerPeriod = _config.GetIntValue("protect.samples.exploited");
            _blockedSamplesPerPeriod = _config.GetIntValue("protect.samples.blocked");
            _blockedAtPerimeterSamplesPerPeriod = _config.GetIntValue("protect.samples.blocked_at_perimeter");
            _suspiciousSamplesPerPeriod = _config.GetIntValue("protect.samples.suspicious");
        }

        /// <summary>
        /// Records a sample of a triggered rule.
        /// </summary>
        /// <param name="requestData">The request context.</param>
        /// <param name="ruleId">The ID of the rule that was triggered.</param>
        /// <param name="sample">The sample object</param>
        /// <param name="attackResult">The result of the attack.</param>
        /// <param name="logToCef">Whether to log this to CEF file.</param>
        public void RecordSample(
            RequestData requestData,
            string ruleId,
            ProtectRuleSampleDTM sample,
            RuleAttackResult attackResult,
            bool logToCef)
        {
            // if there is already a request in the sample, it means that it was provided by the rule so we won't convert the one provided by the runtime
            if (sample.Request == null && requestData != null)
            {
                // attach it to the sample
                sample.Request = _requestConverter.ConvertToHttpRequestDTM(requestData,
                    requestData.Activity,
                    sample.Input);
            }

            // Sanitized only after the request conversion above, which still receives the raw
            // input.
            if (sample.Input != null)
            {
                // sanitize all views possible of the input
                sample.Input = _protectDataSanitizer.SanitizeAttackVector(sample.Input);
            }

            // A stack supplied by the rule is kept; otherwise the current stack is captured here.
            if (sample.Stack is null)
            {
                sample.Stack = _stackTraceProvider.GenerateProtectStackTrace();
            }

            // Both blocking outcomes mark the sample blocked; Exploited, Ineffective and
            // Suspicious leave it false.
            sample.Blocked = attackResult == RuleAttackResult.Blocked || attackResult == RuleAttackResult.BlockedOnEntry;

            if (logToCef)
            {
                // CEF logging does not depend on the sample limits below; results not listed here
                // write nothing.
                switch (attackResult)
                {
                    case RuleAttackResult.Ineffective:
                        _protectLogs.LogAttemptedAttack(ruleId, sample.Input);
                        break;

                    case RuleAttackResult.Exploited:
                    case RuleAttackResult.Blocked:
                    case RuleAttackResult.BlockedOnEntry:
                        _protectLogs.LogSuccessfulAttack(ruleId, sample.Input, attackResult);
                        break;

                    case RuleAttackResult.Suspicious:
                        _protectLogs.LogSuspiciousAttack(ruleId, sample.Input);
                        break;

                    default:
                        break;
                }
            }

            Logger.Trace(() => $"{ruleId} - recording sample in {attackResult}: {JsonUtil.SerializeObjectSafelyForLogging(sample)}");

            var ruleActivity = GetProtectionRuleActivity(requestData, ruleId);

            // Every attack is counted, but a sample is stored only while the total is under its
            // configured limit; results outside these five cases are neither counted nor stored.
            switch (attackResult)
            {
                case RuleAttackResult.Ineffective:
                    AddAttack(ruleActivity.Ineffective);
                    // Total already counts this attack, so the limit is compared against the
                    // running total including it; a limit of zero or less stores no samples while
                    // the counts still grow.
                    if (ruleActivity.Ineffective.Total <= _ineffectiveSamplesPerPeriod)
                    {
                        // One lock per result kind, shared by every rule and source, because
                        // Samples is a plain List that concurrent requests may add to.
                        lock (_sampleSyncIneffective)
                        {
                            ruleActivity.Ineffective.Samples.Add(sample);
                        }
                    }
                    break;

                case RuleAttackResult.Exploited:
                    AddAttack(ruleActivity.Exploited);
                    if (ruleActivity.Exploited.Total <= _exploitedSamplesPerPeriod)
                    {
                        lock (_sampleSyncExploited)
                        {
                            ruleActivity.Exploited.Samples.Add(sample);
                        }
                    }
                    break;

                case RuleAttackResult.Blocked:
                    AddAttack(ruleActivity.Blocked);
                    if (ruleActivity.Blocked.Total <= _blockedSamplesPerPeriod)
                    {
                        lock (_sampleSyncBlocked)
                        {
                            ruleActivity.Blocked.Samples.Add(sample);
                        }
                    }
                    break;

                case RuleAttackResult.BlockedOnEntry:
                    AddAttack(ruleActivity.BlockedAtPerimeter);
                    if (ruleActivity.BlockedAtPerimeter.Total <= _blockedAtPerimeterSamplesPerPeriod)
                    {
                        lock (_sampleSyncBlockedEntry)
                        {
                            ruleActivity.BlockedAtPerimeter.Samples.Add(sample);
                        }
                    }
                    break;
                case RuleAttackResult.Suspicious:
                    AddAttack(ruleActivity.Suspicious);
                    if (ruleActivity.Suspicious.Total <= _suspiciousSamplesPerPeriod)
                    {
                        lock (_sampleSyncSuspicious)
                        {
                            ruleActivity.Suspicious.Samples.Add(sample);
                        }
                    }

                    break;
            }
        }

        private static void AddAttack(RuleEventsDTM eventList)
        {
            eventList.Total += 1;
            // The key is whole seconds since this list's StartTime: an attack 90.7 s after start
            // lands in bucket 90, and further attacks within that second raise its count.
            long secondsSinceStart = (long)(DateTime.UtcNow - eventList.StartTime).TotalSeconds;
            // Increment or create a count of attack attempts that happen every second.
            eventList.AttackTimeMap.AddOrUpdate(secondsSinceStart, 1, (key, oldValue) => oldValue + 1);
        }

        private ProtectionRuleActivity GetProtectionRuleActivity(RequestData requestData, string ruleId)
        {
            var context = requestData?.ProtectContext;
            // Without a protect context, including when requestData is null, all attacks fall
            // under one shared empty source. Only the first forwarded address is kept.
            AttackerSource source = context is not null
                ? new AttackerSource
                {
                    IP = context.RemoteIpAddress?.ToString(),
                    XForwardedFor = context.ForwardedIpAddresses.Count > 0 ? context.ForwardedIpAddresses[0].ToString() : null
                }
                : MissingContextAttackerSource;
            // GetOrAdd may run the factory more than once under contention, but only one activity
            // is kept per rule ID.
            return _applicationActivityTracker.GetProtectActivityForSource(source).ActivityByRule
                .GetOrAdd(ruleId, value => GetNewProtectionRuleActivity());
        }

        private ProtectionRuleActivity GetNewProtectionRuleActivity()
        {
            // One timestamp for the activity and all five lists, so their second offsets line up.
            var now = DateTime.UtcNow;
            RuleEventsDTM BuildRuleEvents(DateTime time)
            {
                return new RuleEventsDTM
                {
                    AttackTimeMap = new ConcurrentDictionary<long, int>(),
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
            // Removing the handler stops configuration changes from calling into this instance
            // after disposal.
            _config.ConfigChanged -= OnConfigChanged;
        }

        /// <summary>
        /// Shared instance, so every attack without a protect context maps to the same source.
        /// </summary>
        private static readonly AttackerSource MissingContextAttackerSource = new AttackerSource();
    }
}
