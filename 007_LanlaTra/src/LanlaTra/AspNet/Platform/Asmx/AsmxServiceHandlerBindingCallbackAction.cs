/*
 * A data-flow callback that, while assess or route coverage is on, marks the current request
 * activity as an ASMX web service. It records the service class and method name taken from the
 * handler object. The method is found through reflection: the handler's "protocol" field and
 * ServerProtocol's non-public MethodInfo property are resolved on the first call and cached. Both
 * enable flags are cached from configuration and refreshed on change. A route signature is stored
 * only in coverage mode, which holds only while assess is off.
 */
using System;
using System.Reflection;
using System.Web.Services.Protocols;

using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.RouteCoverage;
using ConfigEvent = DalteNo.Configurations.ConfigValuesChangedEventArgs;

namespace LanlaTra.AspNet.Platform.Asmx
{
  public class AsmxServiceHandlerBindingCallbackAction : IDataFlowAction, IDisposable
  {
    public const string CallbackRuleName = "AsmxServiceHandlerBinding";

    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("AsmxServiceHandlerBindingCallbackAction");

    private readonly IRouteSignatureBuilder _routeSignatureBuilder;
    private readonly IRequestContext _requestContext;
    private readonly IConfiguration _config;

    private bool _routeCoverageEnabled;
    private bool _assessEnable;

    /// <summary>
    /// Resolved on the first Execute with a non-null object, then reused for every later call; they
    /// are never reset.
    /// </summary>
    private FieldInfo _protocolField;
    private PropertyInfo _protocolMethodInfo;

    public AsmxServiceHandlerBindingCallbackAction(IRequestContext requestContext, IConfiguration config, IRouteSignatureBuilder routeSignatureBuilder)
    {
      _requestContext = requestContext;
      _routeSignatureBuilder = routeSignatureBuilder;
      _config = config;
      _config.ConfigChanged += OnConfigChanged;

      // save off variable for faster lookup in hotpath
      _assessEnable = _config.GetBoolValue("assess.enable");
      // Coverage counts only when assess is off. For example, with assess true and coverage true
      // this is false: class and method are still recorded, but no route signature is.
      _routeCoverageEnabled = !_assessEnable && _config.GetBoolValue("agent.route_coverage.enable");
    }

    private void OnConfigChanged(object sender, ConfigEvent e)
    {
      // save off variable for faster lookup in hotpath
      if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
      {
        _assessEnable = _config.GetBoolValue("assess.enable");
        _routeCoverageEnabled = !_assessEnable && _config.GetBoolValue("agent.route_coverage.enable");
      }
    }

    public void Execute(ref DataFlowContext context)
    {
      // The action runs while assess or route coverage is on; with both off nothing is recorded.
      if (!_assessEnable && !_routeCoverageEnabled)
      {
        return;
      }

      // Skipped when there is no current request.
      _requestContext.Current?
                     .Activity
                     .SetPlatform("ASMX Web Service");

      object threadStaticobject = context.ThisObject;
      // The loop body runs once. When the field is already cached, continue jumps to the false
      // condition and leaves the loop, skipping the lookup. A null object returns before anything
      // else happens.
      do
      {
        switch (threadStaticobject)
        {
          case null:
            return;
          case var _ when _protocolField != null:
            continue;
          case var _ when _protocolField == null:
          {
            // The handler type is looked up in the assembly that defines the ThisObject's type.
            var asmxServiceType = threadStaticobject.GetType().Assembly.GetType("System.Web.Services.Protocols.WebServiceHandler");

            // cache field information for faster lookup in hotpath
            _protocolField = asmxServiceType.GetField("protocol", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            // cache property information for faster lookup in hotpath
            _protocolMethodInfo = typeof(ServerProtocol).GetProperty("MethodInfo", BindingFlags.Instance | BindingFlags.NonPublic);
            break;
          }
        }
      } while (false);

      // If the field value is not a ServerProtocol, the cast yields null and
      // PopulateAsmxProperties returns without recording.
      var protocol = _protocolField?.GetValue(threadStaticobject) as ServerProtocol;
      PopulateAsmxProperties(protocol, _requestContext.Current?.Activity);
    }

    private void PopulateAsmxProperties(ServerProtocol protocol, RequestActivity requestActivity)
    {
      if (protocol is null || requestActivity is null)
      {
        return;
      }

      // A null LogicalMethodInfo means no web method was resolved, so nothing is recorded.
      var methodInfo = _protocolMethodInfo?.GetValue(protocol) as LogicalMethodInfo;

      if (methodInfo == null)
      {
        // not an ASMX method
        return;
      }

      string asmxClass = methodInfo.DeclaringType.FullName;
      string asmxMethodName = methodInfo.Name;

      // Hack: The ServerProtocol.MethodInfo for automatic Web Service Documentation is a copy of one of Web Service Methods
      //  So we ignore it
      if (asmxClass == "System.Web.Services.Protocols.DocumentationServerProtocol")
      {
        return;
      }

      requestActivity.SupplementalData.GetOrAdd(FindingProperties.AsmxService, k => asmxClass);
      requestActivity.SupplementalData.GetOrAdd(FindingProperties.AsmxMethod, k => asmxMethodName);

      if (_routeCoverageEnabled)
      {
        // The signature is built from the underlying reflection MethodInfo and its declaring type.
        var routeSignature = _routeSignatureBuilder.CreateSignature(methodInfo.MethodInfo.DeclaringType, methodInfo.MethodInfo);
        requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => routeSignature);
        Logger.Debug(() => $"Coverage - Observed ASMX Web operation method '{routeSignature}' on service {requestActivity.Url}");
      }
    }

    /// <summary>
    /// Removes the handler added in the constructor.
    /// </summary>
    public void Dispose() => _config.ConfigChanged -= OnConfigChanged;
  }
}
