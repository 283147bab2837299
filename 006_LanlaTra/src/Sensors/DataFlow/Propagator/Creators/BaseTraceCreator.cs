using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;
using System;
using DalteNo.CommonConfig;
using DalteNo.Configurations.Util;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
  /// <summary>
  /// Core functionality built into BaseTraceCreator.
  /// </summary>
  public abstract class BaseTraceCreator : ITraceCreator
  {
    /// <summary>
    /// Subscribes to config changes for the object's whole lifetime; the flag is cached so that
    /// creating a trace does not read the config each time.
    /// </summary>
    protected BaseTraceCreator(IConfig config)
    {
      _config = config;

      _shouldCaptureStackTraces = ConfigUtil.ShouldCaptureStackTraces(_config);
      _config.ConfigChanged += ConfigChanged;
    }

    private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
    {
      // Recomputed only when the stack trace key changes.
      if (e.ChangedValueKeys.Contains("assess.stacktraces"))
      {
        _shouldCaptureStackTraces = ConfigUtil.ShouldCaptureStackTraces(_config);
      }
    }

    private readonly IConfig _config;

    /// <summary>
    /// Store when the config value is changed internally instead of accessing it via property each time.
    /// </summary>
    protected bool _shouldCaptureStackTraces;

    public abstract bool CreateTraces(ref DataFlowContext context, ref TrackingContext tracking, DataFlowRule rule, object target, IAssessContext assessContext);

  }
}
