using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.ApplicationActivity;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Loggers.Protect;

namespace LanlaTra.Protect
{
  /// <summary>
  /// Records protect rule samples
  /// 
  /// Responsible for recording samples in memory and logging protect events.
  /// </summary>
  public sealed class ProtectSampleRecorder : IProtectSampleRecorder
  {
    /// <summary>
    /// Sample limit for exploits per rule
    /// </summary>
    private int maxExploitedSamples;
    /// <summary>
    /// Sample limit for blocked attacks per rule
    /// </summary>
    private int maxBlockedSamples;
    /// <summary>
    /// Sample limit for blocked-on-entry attacks per rule
    /// </summary>
    private int maxBlockedAtPerimeterSamples;
    /// <summary>
    /// Sample limit for ineffective attacks per rule
    /// </summary>
    private int maxIneffectiveSamples;
    /// <summary>
    /// Sample limit for suspicious attacks per rule
    /// </summary>
    private int maxSuspiciousSamples;

    /// <summary>The exploited object lock</summary>
    private readonly object exploitedObjectLock = new object();
    /// <summary>The blocked object lock</summary>
    private readonly object blockedObjectLock = new object();
    /// <summary>The blocked at perimeter object lock</summary>
    private readonly object blockedAtPerimeterObjectLock = new object();
    /// <summary>The suspicious object lock</summary>
    private readonly object suspiciousObjectLock = new object();
    /// <summary>The ineffective object lock</summary>
    private readonly object ineffectiveObjectLock = new object();

    private readonly IConfiguration config;
    private readonly AppInfo application;
    private readonly IProtectLogsManager protectLogsManager;
    private readonly IDataMaskingManager dataMaskingManager;
    private readonly IStackTraceProvider stackTraceProvider;
    private readonly IApplicationActivityTracker applicationActivityTracker;

    public ProtectSampleRecorder(IConfiguration config, AppInfo application, IProtectLogsManager protectLogsManager,
      IDataMaskingManager dataMaskingManager, IStackTraceProvider stackTraceProvider,
      IApplicationActivityTracker applicationActivityTracker)
    {
      this.config = config;
      this.application = application;
      this.protectLogsManager = protectLogsManager;
      this.dataMaskingManager = dataMaskingManager;
      this.stackTraceProvider = stackTraceProvider;
      this.applicationActivityTracker = applicationActivityTracker;
      LoadValuesFromConfig();
      config.ConfigChanged += OnConfigChanged;
    }

    /// <summary>
    /// Load configurable values from config in case they have changed
    /// </summary>
    private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
    {
      LoadValuesFromConfig();
    }

    private void LoadValuesFromConfig()
    {
      maxIneffectiveSamples = config.GetIntValue("protect.samples.probed");
      maxBlockedSamples = config.GetIntValue("protect.samples.blocked");
      maxBlockedAtPerimeterSamples = config.GetIntValue("protect.samples.blocked_at_perimeter");
      maxExploitedSamples = config.GetIntValue("protect.samples.exploited");
      maxSuspiciousSamples = config.GetIntValue("protect.samples.suspicious");
    }

    /// <summary>
    /// Fills in request and stack only when the sample lacks them, then logs to CEF if asked and
    /// counts the attack against the attacker and rule. With no request context the request stays
    /// null unless the sample already carries one.
    /// </summary>
    public void RecordSample(RequestContext requestContext, string ruleId,
      ProtectRuleSampleDTM sample, RuleAttackResult attackResult, bool logToCef)
    {
      sample.Request = sample.Request ?? requestContext?.CreateHttpRequestDTMFromContext(application,
                         dataMaskingManager, sample.Input);
      sample.Stack = sample.Stack ?? stackTraceProvider.GenerateProtectStackTrace();

      // BlockedOnEntry counts as blocked too, so both blocked buckets report Blocked = true.
      sample.Blocked = attackResult == RuleAttackResult.Blocked ||
                       attackResult == RuleAttackResult.BlockedOnEntry;

      // Results outside the five listed cases are not logged to CEF.
      if (logToCef)
      {
        switch (attackResult)
        {
          case RuleAttackResult.Ineffective:
            protectLogsManager.LogAttemptedAttack(ruleId, sample.Input);
            break;
          case RuleAttackResult.Exploited:
          case RuleAttackResult.Blocked:
          case RuleAttackResult.BlockedOnEntry:
            protectLogsManager.LogSuccessfulAttack(ruleId, sample.Input, attackResult);
            break;
          case RuleAttackResult.Suspicious:
            protectLogsManager.LogSuspiciousAttack(ruleId, sample.Input);
            break;
        }
      }

      // Serialization runs inside the lambda so its cost is paid only when verbose logging is
      // enabled.
      Logging.LogVerbose(() =>
        $"Recording sample in {attackResult}: {JsonUtil.SerializeObject(sample)}");

      var ruleActivity = GetRuleActivity(requestContext, ruleId);
      switch (attackResult)
      {
        case RuleAttackResult.Blocked:
          // Every attack is counted even once the sample list is full, so Total keeps growing past
          // the limit. Total is incremented before the check, so with a limit of 3 the third
          // attack makes Total 3 and is still stored; three samples are kept. A limit of zero
          // stores none.
          RecordHappeningAtSecond(ruleActivity.Blocked);
          // The limit check happens outside the lock, so concurrent callers may each pass it
          // together.
          if (ruleActivity.Blocked.Total <= maxBlockedSamples)
          {
            lock (blockedObjectLock)
            {
              ruleActivity.Blocked.Samples.Add(sample);
            }
          }

          break;
        case RuleAttackResult.BlockedOnEntry:
          RecordHappeningAtSecond(ruleActivity.BlockedAtPerimeter);
          if (ruleActivity.BlockedAtPerimeter.Total <= maxBlockedAtPerimeterSamples)
          {
            lock (blockedAtPerimeterObjectLock)
            {
              ruleActivity.BlockedAtPerimeter.Samples.Add(sample);
            }
          }

          break;
        case RuleAttackResult.Exploited:
          RecordHappeningAtSecond(ruleActivity.Exploited);
          if (ruleActivity.Exploited.Total <= maxExploitedSamples)
          {
            lock (exploitedObjectLock)
            {
              ruleActivity.Exploited.Samples.Add(sample);
            }
          }

          break;
        case RuleAttackResult.Suspicious:
          RecordHappeningAtSecond(ruleActivity.Suspicious);
          if (ruleActivity.Suspicious.Total <= maxSuspiciousSamples)
          {
            lock (suspiciousObjectLock)
            {
              ruleActivity.Suspicious.Samples.Add(sample);
            }
          }

          break;
        case RuleAttackResult.Ineffective:
          RecordHappeningAtSecond(ruleActivity.Ineffective);
          // Same rule as the other buckets, written as an early exit.
          if (ruleActivity.Ineffective.Total > maxIneffectiveSamples)
          {
            break;
          }

          lock (ineffectiveObjectLock)
          {
            ruleActivity.Ineffective.Samples.Add(sample);
          }

          break;
      }
    }

    /// <summary>
    /// Shared by all events without a protect context, so such events accumulate under one attacker
    /// entry.
    /// </summary>
    private static readonly AttackerSource unknownRemoteAttacker = new AttackerSource();

    /// <summary>
    /// Get a protection rule activity object that is based on the incoming client IP address. This object tracks how often and
    /// when events using this protect rule came in.
    /// </summary>
    private ProtectionRuleActivity GetRuleActivity(RequestContext requestContext, string ruleId)
    {
      // If this protect rule is not tracking an incoming request, then there will be no RequestContext.
      // There should always be a ProtectContext, but if we don't see one we will still use a manufactured
      // object to avoid an NPE. This probably means we are generating this event from some scope outside
      // of an actual incoming request.
      var protectContext = requestContext?.ProtectContext;
      // A new AttackerSource is built per call; the tracker must match sources by IP and
      // X-Forwarded-For value for activity to accumulate.
      var source = protectContext != null
        ? new AttackerSource
        {
          IP = protectContext.RemoteIp,
          XForwardedFor = protectContext.XForwardedForIp,
        }
        : unknownRemoteAttacker;

      // GetOrAdd may run CreateRuleActivity more than once under contention, but only one result
      // is stored.
      return applicationActivityTracker.GetProtectActivityForSource(source)
        .ActivityByRule.GetOrAdd(ruleId, CreateRuleActivity);
    }
    /// <summary>
    /// Create activity associated with a protect rule
    /// </summary>
    private ProtectionRuleActivity CreateRuleActivity(string ruleId)
    {
      // All five buckets share one start time so their second offsets line up.
      var startTime = DateTime.UtcNow;
      return new ProtectionRuleActivity
      {
        Blocked = CreateRuleEvents(startTime),
        BlockedAtPerimeter = CreateRuleEvents(startTime),
        Exploited = CreateRuleEvents(startTime),
        Suspicious = CreateRuleEvents(startTime),
        Ineffective = CreateRuleEvents(startTime),
        StartTime = startTime
      };
    }

    /// <summary>
    /// Create a collection with events relating to attacks for a single rule. Initialize all the
    /// collections which track metadata.
    /// </summary>
    /// <param name="startTime">The UTC time at which collection started.</param>
    internal static RuleEventsDTM CreateRuleEvents(DateTime startTime)
    {
      return new RuleEventsDTM
      {
        AttackTimeMap = new ConcurrentDictionary<long, int>(),
        Samples = new List<ProtectRuleSampleDTM>(),
        Total = 0,
        StartTime = startTime
      };
    }

    /// <summary>
    /// Record a protect happen in a particular second. Enables rate limiting of attack events in the
    /// protect sensor.
    /// </summary>
    private static void RecordHappeningAtSecond(RuleEventsDTM events)
    {
      // Increment counter
      events.Total = events.Total + 1;
      // Increment seconds counter
      var second = (long)(DateTime.UtcNow - events.StartTime).TotalSeconds;
      // The key is whole seconds since the bucket's start; an attack 2.7 s after StartTime lands
      // under key 2. Two attacks in the same second give that key a count of 2.
      events.AttackTimeMap.AddOrUpdate(second, 1, (s, c) => c + 1);
    }
  }
}
