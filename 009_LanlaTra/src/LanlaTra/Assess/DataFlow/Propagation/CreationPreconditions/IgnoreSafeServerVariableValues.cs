using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// Used for Http Response Headers set in IIS where the value is obtained from ServerVariable
    /// This function is used to ignore certain server variable values that would just cause infinite loops
    /// when computers keep setting a response header with the same value.
    /// Eg. IIS web server will set the custom response header for a request with the value from a server variable.
    /// This is blatantly ignored by the agent's check for the same destination firing twice. This has to be added.
    /// values we are currently supporting - IIS, NCSA
    /// example variables can be of the format: SERVER_PORT, SERVER_NAME etc. All these are from the IIS server variables list.
    /// </summary>
    public class IgnoreSafeServerVariableValues : IBeforeCreateTraceCondition
    {
        /// <summary>
        /// Type name of the indexer parameter, compared as the exact strings "System.String" or
        /// "System.Int32"; any other value never cancels.
        /// </summary>
        private readonly string _paramType;

        /// <summary>
        /// Pass the param type at time of initialization
        /// </summary>
        /// <param name="paramType"></param>
        public IgnoreSafeServerVariableValues(string paramType)
        {
            _paramType = paramType;
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target,
            List<AssessTrace> previousTraces)
        {
            if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE)
            {
                // Assumes the parameter array has at least one element; an empty array throws
                // rather than returning false.
                if (context.ParamArray[0] != null)
                {
                    // A string as param is set in some cases. So, parse the string and return it
                    if (_paramType == "System.String")
                    {
                        // Looks the name up directly when the indexer was called with a key.
                        var paramValueName = context.ParamArray[0] as string;
                        return !string.IsNullOrEmpty(paramValueName) &&
                               WhitelistServerVariableNameRegex.IsMatch(paramValueName);
                    }
                    // An Integer as param is set in some cases. So, parse the integer and then get the corresponding server variable 
                    else if (_paramType == "System.Int32")
                    {
                        // Assumes the parameter is a boxed int and the called object is a
                        // NameValueCollection; other types throw on these casts.
                        var p0 = (int) context.ParamArray[0];
                        // The integer is a position, so the key at that position supplies the name
                        // to check.
                        var envVarKey = ((NameValueCollection) context.ThisObject).Keys[p0];
                        // An empty or missing key name falls through and does not cancel.
                        if (!string.IsNullOrEmpty(envVarKey))
                        {
                            return WhitelistServerVariableNameRegex.IsMatch(envVarKey);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Regex to is used to match some return variable names from IIS/NCSA- when using response.headers.add.
        /// This regex is created based on the server variable names available in the IIS server variables list.
        /// </summary>
        public static Regex WhitelistServerVariableNameRegex = new Regex(
            @"^(APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_TYPE|^CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SUBJECT|^GATEWAY_INTERFACE|^HTTP_HOST|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^URL)$",
            RegexOptions.Compiled);
    }
}
