/*
 * Decorates a protect context by forwarding each member shown here, unchanged, to a wrapped
 * ProtectContext instance. It adds one thing: each SaveInput call also tells the profiler sensor
 * provider that an input was observed. Pending parameters, allow-listing, the XML context,
 * resolved paths and metadata live only in the wrapped context. Reads and writes through this
 * wrapper and through the inner object therefore see the same data.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using System.Collections.Generic;
  using System.Net;

  using DalteNo.Processing;
  using DalteNo.TeamServerMessages.ApplicationActivity;
  using DalteNo.TeamServerMessages.AppCreate;
  using LanlaTra.Product.Protect.Rules;
  using LanlaTra.Product.Protect.Rules.Xxe;
  using LanlaTra.Product.Protect.VirtualPatches;

  public class WrappedProtectContext : IProtectContext
  {
    private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
    /// <summary>
    /// This is the concrete inner context, not the interface, and every member below reads or
    /// writes its state directly.
    /// </summary>
    private readonly Sensors.Product.Protect.Rules.ProtectContext _protectContext;

    public WrappedProtectContext(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
                                 Sensors.Product.Protect.Rules.ProtectContext protectContext)
    {
      _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
      _protectContext = protectContext;
    }

    public bool RequestStarted
    {
      get => _protectContext.RequestStarted;
      set => _protectContext.RequestStarted = value;
    }

    public List<(string, IList<string>)> ParametersPendingRequestStart => _protectContext.ParametersPendingRequestStart;

    public bool IsAllowListed
    {
      get => _protectContext.IsAllowListed;
      set => _protectContext.IsAllowListed = value;
    }

    public IPAddress RemoteIpAddress => _protectContext.RemoteIpAddress;

    public List<IPAddress> ForwardedIpAddresses => _protectContext.ForwardedIpAddresses;

    public string LogSource => _protectContext.LogSource;

    public XmlContext XmlContext
    {
      get => _protectContext.XmlContext;
      set => _protectContext.XmlContext = value;
    }

    public void AddPendingParameter(string parameterName, IList<string> parameterValues)
    {
      _protectContext.AddPendingParameter(parameterName, parameterValues);
    }

    public void PopulateVirtualPatchProgress(IReadOnlyList<VirtualPatch> virtualPatches)
    {
      _protectContext.PopulateVirtualPatchProgress(virtualPatches);
    }

    public ConditionMatchingProgress GetProgressForVirtualPatch(string patchName)
    {
      return _protectContext.GetProgressForVirtualPatch(patchName);
    }

    public List<UserInputDTM> GetInputs(string ruleId)
    {
      return _protectContext.GetInputs(ruleId);
    }

    /// <summary>
    /// Clearing resets only the wrapped context; the sensor provider's observed-input count is not
    /// touched here.
    /// </summary>
    public void Clear()
    {
      _protectContext.Clear();
    }

    public void SaveInput(string ruleId, UserInputDTM input, ICollection<string> filters)
    {
      // The notification sits in finally, so an observed input is counted even when the inner
      // SaveInput throws. The exception still reaches the caller after the count.
      try
      {
        _protectContext.SaveInput(ruleId, input, filters);
      }
      finally
      {
        _telrarioMiniProfilerSensorProvider.InputObserved();
      }
    }

    public void SaveResolvedPath(string path, UserInputDTM input)
    {
      _protectContext.SaveResolvedPath(path, input);
    }

    public bool TryGetResolvedPath(string path, out UserInputDTM input)
    {
      return _protectContext.TryGetResolvedPath(path, out input);
    }

    public void AddOrUpdateMetadata(string key, object obj)
    {
      _protectContext.AddOrUpdateMetadata(key, obj);
    }

    public bool HasInput(string ruleId, UserInputType inputType, string inputValue)
    {
      return _protectContext.HasInput(ruleId, inputType, inputValue);
    }
  }
}
