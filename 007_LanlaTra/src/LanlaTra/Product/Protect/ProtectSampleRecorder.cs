/*
 * Enriches each protection-rule sample with request data, a sanitized input and a stack trace.
 * When asked, it writes a CEF log entry for the attack, then counts the sample in per-source,
 * per-rule activity, keeping only a capped number of samples for each result kind. The caps are
 * read from configuration in the constructor and read again whenever ConfigChanged fires, and
 * Dispose removes that handler. Activity is looked up by attacker source (the remote IP plus the
 * first forwarded IP) through the activity tracker, and then by rule id, with a fresh set of
 * buckets created on first use.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Shared;
using NLog;
using System;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// One instance serves every source and rule, so its cap fields and lock objects are shared by
    /// all callers of RecordSample.
    /// </summary>
    public sealed class ProtectSampleRecorder : IProtectSampleRecorder, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectSampleRecorder");
        private readonly IConfiguration _config;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IRequestDataConverter _requestConverter;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        /// <summary>
        /// Caps on how many samples each result kind keeps per period. Configure writes them and
        /// RecordSample compares running totals against them.
        /// </summary>
        private int _ineffectiveSamplesPerPeriod;
        private int _blockedSamplesPerPeriod;
        private int _blockedAtPerimeterSamplesPerPeriod;
        private int _exploitedSamplesPerPeriod;
        private int _suspiciousSamplesPerPeriod;

        /// <summary>
        /// One lock per result kind. Each lock guards only the Samples.Add call, not the Total
        /// increment.
        /// </summary>
        private readonly object _sampleSyncBlocked = new object();
        private readonly object _sampleSyncBlockedEntry = new object();
        private readonly object _sampleSyncExploited = new object();
        private readonly object _sampleSyncSuspicious = new object();
        private readonly object _sampleSyncIneffective = new object();

        /// <summary>
        /// Has no IP or forwarded address set. The same instance is passed to the tracker for every
        /// call whose ProtectContext is null.
        /// </summary>
        private static readonly AttackerSource MissingContextAttackerSource = new AttackerSource();

        public ProtectSampleRecorder(
            IConfiguration config, IProtectLogsManager protectLogsManager, IStackTraceProvider stackTraceProvider, 
            IApplicationActivityTracker applicationActivityTracker, IRequestDataConverter requestConverter, IProtectDataSanitizer protectDataSanitizer)
        {
            _config = config;
            _protectLogs = protectLogsManager;
            _stackTraceProvider = stackTraceProvider;
            _applicationActivityTracker = applicationActivityTracker;
            _requestConverter = requestConverter;
            _protectDataSanitizer = protectDataSanitizer;

            // Sets the caps before the handler is attached, so they hold configured values from
            // the first RecordSample call.
            Configure();

            // The configuration keeps a reference to this recorder through the handler until
            // Dispose removes it.
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            Configure();
        }

        private void Configure()
        {
            // The "probed" key feeds the cap for Ineffective results.
            _ineffectiveSamplesPerPeriod = _config.GetIntValue("protect.samples.probed");
            _blockedSamplesPerPeriod = _config.GetIntValue("protect.samples.blocked");
            _suspiciousSamplesPerPeriod = _config.GetIntValue("protect.samples.suspicious");
            _exploitedSamplesPerPeriod = _config.GetIntValue("protect.samples.exploited");
            _blockedAtPerimeterSamplesPerPeriod = _config.GetIntValue("protect.samples.blocked_at_perimeter");
        }

        public void RecordSample(ProtectInfo protectInfo, string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef)
        {
            // embellish the sample with data from the caller
            if (sample.Request == null && protectInfo.RequestData != null)
            {
                // Runs before sanitization below, so the request is built from the unsanitized
                // input. A sample that already carries a request keeps it.
                sample.Request = _requestConverter.ConvertToHttpRequestDTM(protectInfo.RequestData, protectInfo.RequestActivity, sample.Input);
            }

            if (sample.Input != null)
            {
                // The sanitized value replaces the original, so the CEF log calls and the stored
                // sample both use it.
                sample.Input = _protectDataSanitizer.SanitizeAttackVector(sample.Input);
            }

            if (sample.Stack == null)
            {
                // A stack supplied by the rule is kept. Otherwise one is generated here, before
                // the CEF logging that needs it.
                sample.Stack = _stackTraceProvider.GenerateProtectStackTrace();
            }

            // Only Blocked and BlockedOnEntry set this flag; Exploited, Suspicious and Ineffective
            // leave it false.
            sample.Blocked = (attackResult == RuleAttackResult.Blocked || attackResult == RuleAttackResult.BlockedOnEntry);

            if (logToCef)
            {
                // Generate and log the CEF messages. We decided to do this here instead of
                // calling CefMessageGenerator from each rule because we wanted to keep the
                // protect rules as focused as possible and because this call has to happen
                // after we have included our own stack trace.
                //
                switch (attackResult)
                {
                    case RuleAttackResult.Ineffective:
                        _protectLogs.LogAttemptedAttack(ruleId, sample.Input, protectInfo);
                        break;

                    // These three results share one log call, and attackResult is passed along to
                    // tell them apart. A result value not listed in this switch writes no CEF
                    // entry.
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

            Logger.Trace(() => $"{ruleId} - recording sample in {attackResult}: {JsonUtil.SerializeObjectSafelyForLogging(sample, null)}");

            // Runs on every call, whatever logToCef was, so each sample is counted even when no
            // CEF entry is written.
            ProtectionRuleActivity ruleActivity = GetProtectionRuleActivity(protectInfo.ProtectContext, ruleId);

            switch (attackResult)
            {
                case RuleAttackResult.Blocked:
                    ruleActivity.Blocked.Total++;
                    // Total is incremented before the comparison, which includes it, so a cap of N
                    // keeps at most N samples. With a cap of 5, samples are kept for totals 1 to 5.
                    // A cap of 0 keeps none, but every attack is still counted.
                    if (ruleActivity.Blocked.Total <= _blockedSamplesPerPeriod)
                    {
                        lock (_sampleSyncBlocked)
                        {
                            ruleActivity.Blocked.Samples.Add(sample);
                        }
                    }
                    break;

                case RuleAttackResult.BlockedOnEntry:
                    // Same cap rule as Blocked, using the blocked_at_perimeter value. With a cap
                    // of 2 and three attacks, the total reaches 3 but only the first two samples
                    // are kept.
                    ruleActivity.BlockedAtPerimeter.Total++;
                    if (ruleActivity.BlockedAtPerimeter.Total <= _blockedAtPerimeterSamplesPerPeriod)
                    {
                        lock (_sampleSyncBlockedEntry)
                        {
                            ruleActivity.BlockedAtPerimeter.Samples.Add(sample);
                        }
                    }
                    break;

                case RuleAttackResult.Exploited:
                    // Exploited, Suspicious and Ineffective below follow the same count-then-cap
                    // pattern, each with its own cap and lock.
                    ruleActivity.Exploited.Total++;
                    if (ruleActivity.Exploited.Total <= _exploitedSamplesPerPeriod)
                    {
                        lock (_sampleSyncExploited)
                        {
                            ruleActivity.Exploited.Samples.Add(sample);
                        }
                    }
                    break;

                case RuleAttackResult.Suspicious:
                    ruleActivity.Suspicious.Total++;
                    if (ruleActivity.Suspicious.Total <= _suspiciousSamplesPerPeriod)
                    {
                        lock (_sampleSyncSuspicious)
                        {
                            ruleActivity.Suspicious.Samples.Add(sample);
                        }
                    }
                    break;

                case RuleAttackResult.Ineffective:
                    ruleActivity.Ineffective.Total++;
                    if (ruleActivity.Ineffective.Total <= _ineffectiveSamplesPerPeriod)
                    {
                        lock (_sampleSyncIneffective)
                        {
                            ruleActivity.Ineffective.Samples.Add(sample);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the attacker source from the context, asks the tracker for that source's protect
        /// activity, then returns the rule's entry within it, creating the entry if the rule id is
        /// new.
        /// </summary>
        private ProtectionRuleActivity GetProtectionRuleActivity(IProtectContext protectContext, string ruleId)
        {
            AttackerSource attackerSource = protectContext is null
                ? MissingContextAttackerSource
                : new AttackerSource
                {
                    IP = protectContext.RemoteIpAddress?.ToString(),
                    XForwardedFor = protectContext.ForwardedIpAddresses.Count > 0 
                        ? protectContext.ForwardedIpAddresses[0].ToString() 
                        : null
                };

            var protectActivity = _applicationActivityTracker.GetProtectActivityForSource(attackerSource);
            // The factory runs only when ruleId has no entry yet, so later samples for the same
            // source and rule add to the existing totals.
            return protectActivity.ActivityByRule.GetOrAdd(ruleId, 
                _ => GetNewProtectionRuleActivity());
        }


        private ProtectionRuleActivity GetNewProtectionRuleActivity()
        {
            // Read once, so all five buckets and the activity itself share the same start time.
            DateTime timeStarted = DateTime.UtcNow;
            RuleEventsDTM BuildRuleEvents(DateTime time)
            {
                // Each bucket starts with an empty sample list and a total of 0, so the first
                // increment in RecordSample brings the total to 1.
                return new RuleEventsDTM
                {
                    Samples = new System.Collections.Generic.List<ProtectRuleSampleDTM>(),
                    Total = 0,
                    StartTime = time
                };
            }

            return new ProtectionRuleActivity
            {
                Blocked = BuildRuleEvents(timeStarted),
                BlockedAtPerimeter = BuildRuleEvents(timeStarted),
                Exploited = BuildRuleEvents(timeStarted),
                Suspicious = BuildRuleEvents(timeStarted),
                Ineffective = BuildRuleEvents(timeStarted),
                StartTime = timeStarted
            };
        }

        public void Dispose()
        {
            // Detaches the handler so that later configuration changes no longer reach this
            // recorder.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
