/*
 * Records protect rule samples per request source and per rule, sorting each into one of five
 * buckets by its attack result. RecordSample fills in a missing request and stack, sets Blocked
 * and can write a CEF log line. It then counts the event in the bucket's total and per-second time
 * map, and keeps the sample only while that bucket's total is within its configured per-period
 * limit. The buckets live in ProtectionRuleActivity objects held by the application activity
 * tracker, keyed first by remote IP and X-Forwarded-For and then by rule id. Limits are read at
 * construction and again on every ConfigChanged event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Loggers.Protect;

namespace LanlaTra.Protect
{
    public sealed class ProtectSampleRecorder : IProtectSampleRecorder
    {
        /// <summary>
        /// One shared empty source object, so every sample whose request has no ProtectContext
        /// accumulates under the same source entry in the activity tracker.
        /// </summary>
        private static readonly AttackerSource MissingContextAttackerSource = new AttackerSource();

        private readonly IConfiguration _config;
        private readonly AppInfo _application;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly ApplicationActivity.IApplicationActivityTracker _applicationActivityTracker;

        //synchronization and storage variables
        private int _ineffectiveSamplesPerPeriod;
        private int _blockedSamplesPerPeriod;
        private int _blockedAtPerimeterSamplesPerPeriod;
        private int _exploitedSamplesPerPeriod;
        private int _suspiciousSamplesPerPeriod;

        /// <summary>
        /// One lock per bucket type, shared by all sources and rules. It guards only the
        /// Samples.Add calls; the totals and time maps are updated by AddAttack before any lock is
        /// taken.
        /// </summary>
        private readonly object _sampleSyncBlocked = new object();
        private readonly object _sampleSyncBlockedEntry = new object();
        private readonly object _sampleSyncExploited = new object();
        private readonly object _sampleSyncSuspicious = new object();
        private readonly object _sampleSyncIneffective = new object();

        public ProtectSampleRecorder(
            IConfiguration config, 
            AppInfo application,
            IProtectLogsManager protectLogsManager,
            IDataMaskingManager dataMaskingManager,
            IStackTraceProvider stackTraceProvider,
            ApplicationActivity.IApplicationActivityTracker applicationActivityTracker)
        {
            _config = config;
            _application = application;
            _protectLogs = protectLogsManager;
            _dataMaskingManager = dataMaskingManager;
            _stackTraceProvider = stackTraceProvider;
            _applicationActivityTracker = applicationActivityTracker;
            
            Configure();
            // Later configuration changes rerun Configure, so new limits apply to the next
            // samples. Totals already counted are kept, so lowering a limit below a bucket's
            // current total stops that bucket from keeping further samples at once.
            _config.ConfigChanged += _config_ConfigChanged;
        }

        private void _config_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            Configure();
        }

        private void Configure()
        {
            // The "probed" key supplies the limit for the ExploitIneffective bucket; each of the
            // other keys matches its bucket by name.
            _ineffectiveSamplesPerPeriod =
                _config.GetIntValue("protect.samples.probed");
            _blockedSamplesPerPeriod =
                _config.GetIntValue("protect.samples.blocked");
            _blockedAtPerimeterSamplesPerPeriod =
                _config.GetIntValue("protect.samples.blocked_at_perimeter");
            _exploitedSamplesPerPeriod =
                _config.GetIntValue("protect.samples.exploited");
            _suspiciousSamplesPerPeriod =
                _config.GetIntValue("protect.samples.suspicious");
        }

        public void RecordSample(RequestContext requestContext, string ruleId, ProtectRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef)
        {
            // A request already attached to the sample is kept. Otherwise it is built from the
            // context, with sample.Input passed along; with no context, Request stays null.
            if (sample.Request == null && requestContext != null)
            {
                sample.Request = requestContext.CreateHttpRequestDTMFromContext(_application, _dataMaskingManager, sample.Input);
            }

            if (sample.Stack == null)
            {
                sample.Stack = _stackTraceProvider.GenerateProtectStackTrace();
            }

            // Overwrites whatever the caller set: true only for ExploitBlocked and
            // ExploitBlockedAtPerimeter, false for every other result.
            sample.Blocked = attackResult == RuleAttackResult.ExploitBlocked ||
                             attackResult == RuleAttackResult.ExploitBlockedAtPerimeter;

            if (logToCef)
            {
                // Ineffective results log as attempted, the three exploited or blocked results log
                // as successful with the result passed on, and suspicious results log as
                // suspicious. Any other result writes no CEF line.
                switch (attackResult)
                {
                    case RuleAttackResult.ExploitIneffective:
                        _protectLogs.LogAttemptedAttack(ruleId, sample.Input);
                        break;
                    case RuleAttackResult.ExploitExploited:
                    case RuleAttackResult.ExploitBlocked:
                    case RuleAttackResult.ExploitBlockedAtPerimeter:
                        _protectLogs.LogSuccessfulAttack(ruleId, sample.Input, attackResult);
                        break;
                    case RuleAttackResult.ExploitSuspicious:
                        _protectLogs.LogSuspiciousAttack(ruleId, sample.Input);
                        break;
                }
            }

            Logging.LogVerbose(() => $"Recording sample in {attackResult}: {JsonUtil.SerializeObject(sample)}");

            // Fetched before the switch, so the per-rule activity entry is created even for a
            // result that no case below handles.
            var protectionRuleActivity = GetProtectionRuleActivity(requestContext, ruleId);
            switch (attackResult)
            {
                case RuleAttackResult.ExploitBlocked:

                    // The total is incremented before the limit check, so the check includes the
                    // current attack: with a limit of 3 the first three attacks keep samples
                    // (totals 1 to 3 do not exceed 3). A limit of 0 keeps none.
                    AddAttack(protectionRuleActivity.Blocked);

                    if (protectionRuleActivity.Blocked.Total <= _blockedSamplesPerPeriod)
                    {
                        lock (_sampleSyncBlocked)
                        {
                            protectionRuleActivity.Blocked.Samples.Add(sample);
                        }
                    }
                    break;
                case RuleAttackResult.ExploitBlockedAtPerimeter:

                    // Same count-then-limit pattern as the blocked bucket, under its own lock and
                    // limit.
                    AddAttack(protectionRuleActivity.BlockedAtPerimeter);

                    if (protectionRuleActivity.BlockedAtPerimeter.Total <= _blockedAtPerimeterSamplesPerPeriod)
                    {
                        lock (_sampleSyncBlockedEntry)
                        {
                            protectionRuleActivity.BlockedAtPerimeter.Samples.Add(sample);
                        }
                    }
                    break;
                case RuleAttackResult.ExploitExploited:

                    AddAttack(protectionRuleActivity.Exploited);

                    if (protectionRuleActivity.Exploited.Total <= _exploitedSamplesPerPeriod)
                    {
                        lock (_sampleSyncExploited)
                        {
                            protectionRuleActivity.Exploited.Samples.Add(sample);
                        }
                    }
                    break;
                case RuleAttackResult.ExploitSuspicious:

                    AddAttack(protectionRuleActivity.Suspicious);

                    if (protectionRuleActivity.Suspicious.Total <= _suspiciousSamplesPerPeriod)
                    {
                        lock (_sampleSyncSuspicious)
                        {
                            protectionRuleActivity.Suspicious.Samples.Add(sample);
                        }
                    }
                    break;
                case RuleAttackResult.ExploitIneffective:

                    // With the "probed" limit at 2, the third ineffective attack for this source
                    // and rule still raises Total to 3 and adds to the time map, but its sample is
                    // dropped.
                    AddAttack(protectionRuleActivity.Ineffective);

                    if (protectionRuleActivity.Ineffective.Total <= _ineffectiveSamplesPerPeriod)
                    {
                        lock (_sampleSyncIneffective)
                        {
                            protectionRuleActivity.Ineffective.Samples.Add(sample);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds one to the bucket total and one to the count for the whole second since the
        /// bucket's StartTime. For example, StartTime 12:00:00.000 and now 12:00:07.900 give
        /// seconds 7, so entry 7 goes from absent to 1, or from n to n+1.
        /// </summary>
        private static void AddAttack(RuleEventsDTM eventList)
        {
            eventList.Total++;
            // The cast truncates toward zero, so every event within the same whole second since
            // StartTime shares one key.
            var seconds = (long)(DateTime.UtcNow - eventList.StartTime).TotalSeconds;
            var attackTimeMap = eventList.AttackTimeMap;
            attackTimeMap.AddOrUpdate(seconds, 1, (key, oldValue) => oldValue + 1);
        }

        private ProtectionRuleActivity GetProtectionRuleActivity(RequestContext requestContext, string ruleId)
        {
            // Without a ProtectContext, including a null requestContext, the shared static source
            // is used; otherwise a new source value is built from the context's remote and
            // forwarded IPs for the tracker lookup.
            var protectContext = requestContext?.ProtectContext;
            var attackSource = protectContext != null ?
                new AttackerSource { IP = protectContext.RemoteIp, XForwardedFor = protectContext.XForwardedForIp }
                : MissingContextAttackerSource;
            var protectActivity = _applicationActivityTracker.GetProtectActivityForSource(attackSource);
            // The first sample for a rule id under this source creates fresh, empty buckets; later
            // samples reuse them.
            return protectActivity.ActivityByRule.GetOrAdd(ruleId, value => GetNewProtectionRuleActivity());
        }

        private ProtectionRuleActivity GetNewProtectionRuleActivity()
        {
            RuleEventsDTM BuildRuleEvents(DateTime time) => new RuleEventsDTM
            {
                AttackTimeMap = new ConcurrentDictionary<long, int>(),
                Samples = new List<ProtectRuleSampleDTM>(),
                Total = 0,
                StartTime = time
            };

            // One timestamp is shared by all five buckets and the activity, so their per-second
            // offsets in AddAttack are measured from the same moment.
            var time = DateTime.UtcNow;

            return new ProtectionRuleActivity
            {
                Blocked = BuildRuleEvents(time),
                BlockedAtPerimeter = BuildRuleEvents(time),
                Exploited = BuildRuleEvents(time),
                Suspicious = BuildRuleEvents(time),
                Ineffective = BuildRuleEvents(time),
                StartTime = time
            };
        }
    }
}
