/*
 * Cancels trace creation for server-variable input whose variable name is on a fixed list, so
 * reads of those variables produce no trace. The parameter type given to the constructor decides
 * how the name is found. For a string parameter, the first argument is the name itself. For an
 * Int32 parameter, the first argument is an index into the keys of the NameValueCollection that
 * 'this' refers to. Other input sources, other parameter types and empty names let propagation
 * continue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the current target is of an 'Input' policy that comes from known 'safe' server variables and data types.
  /// </summary>
  public class IgnoreSafeServerVariableValues : IBeforeCreateTraceCondition
  {
    /// <summary>
    /// Compared against the exact type names "System.String" and "System.Int32"; any other value
    /// makes the check return false.
    /// </summary>
    private string _paramType;

    /// <summary>
    /// The pattern is anchored, so the whole name must equal one entry, and matching is
    /// case-sensitive because no ignore-case option is set. For example, "SERVER_PORT" matches, but
    /// "server_port" and "SERVER_PORT_X" do not.
    /// </summary>
    public static Regex WhitelistServerVariableNameRegex = new Regex(
      "^(APP_POOL_ID" +
      "|^APPL_MD_PATH" +
      "|^APPL_PHYSICAL_PATH" +
      "|^AUTH_TYPE" +
      "|^CACHE_URL" +
      "|^CERT_COOKIE" +
      "|^CERT_FLAGS" +
      "|^CERT_ISSUER" +
      "|^CERT_KEYSIZE" +
      "|^CERT_SECRETKEYSIZE" +
      "|^CERT_SERIALNUMBER" +
      "|^CERT_SERVER_ISSUER" +
      "|^CERT_SUBJECT" +
      "|^GATEWAY_INTERFACE" +
      "|^HTTP_HOST" +
      "|^HTTPS" +
      "|^HTTPS_KEYSIZE" +
      "|^HTTPS_SECRETKEYSIZE" +
      "|^HTTPS_SERVER_ISSUER" +
      "|^HTTPS_SERVER_SUBJECT" +
      "|^INSTANCE_ID" +
      "|^INSTANCE_META_PATH" +
      "|^LOCAL_ADDR" +
      "|^LOGON_USER" +
      "|^PATH_INFO" +
      "|^PATH_TRANSLATED" +
      "|^REMOTE_ADDR" +
      "|^REMOTE_HOST" +
      "|^REMOTE_PORT" +
      "|^SCRIPT_NAME" +
      "|^SCRIPT_TRANSLATED" +
      "|^SERVER_NAME" +
      "|^SERVER_PORT" +
      "|^SERVER_PORT_SECURE" +
      "|^SERVER_PROTOCOL" +
      "|^SERVER_SOFTWARE" +
      "|^SSI_EXEC_DISABLED" +
      "|^URL)$",
      RegexOptions.Compiled);

    public IgnoreSafeServerVariableValues(string paramType)
    {
      _paramType = paramType;
    }

    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
    {
      // Only the first previous trace's top event decides the source type, so previousTraces needs
      // at least one entry.
      if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.ServerVariables)
      {
        var targetValue = context.ParamArray[0];

        if (targetValue != null)
        {
          if (_paramType == "System.String")
          {
            if (context.ParamArray[0] is string targetValueAsString)
            {
              if (!string.IsNullOrEmpty(targetValueAsString))
              {
                return WhitelistServerVariableNameRegex.IsMatch(targetValueAsString);
              }
            }
          }
          else if (_paramType == "System.Int32")
          {
            // The argument is used as a position in the collection's keys; for example, argument 3
            // gives the name of the fourth key.
            var intParameter = (int)context.ParamArray[0];
            var serverVariableName = ((System.Collections.Specialized.NameValueCollection)context.ThisObject).Keys[intParameter];

            if (!string.IsNullOrEmpty(serverVariableName))
            {
              return WhitelistServerVariableNameRegex.IsMatch(serverVariableName);
            }
          }
        }
      }

      return false;
    }
  }
}
