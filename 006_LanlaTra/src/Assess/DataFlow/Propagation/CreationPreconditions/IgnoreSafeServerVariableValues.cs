using System.Collections.Specialized;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using NLog;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /*
     * Desc: Server Variables from here: https://msdn.microsoft.com/en-us/library/ms524602(v=vs.90).aspx
            We blacklist many of these values because they can contain DoS payloads.
            Some of them can still contain payloads that are using an unusual encoding though.
            We can ignore these values because they cannot be manipulated by a user.
            We only ignore the name of the server variable as we cannot predict that all values are static (some can be software specific).
    */
    public class IgnoreSafeServerVariableValues : IBeforeCreateTraceCondition
    {
        private readonly string _paramType;
        /// <summary>
        /// Each name is anchored at both ends, so a name only counts when it equals a listed name
        /// exactly and case matters; "HTTP_HOST_X" or "url" is not ignored.
        /// </summary>
        public static Regex WhitelistServerVariableNameRegex = new Regex(@"^(APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_TYPE|^CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SUBJECT|^GATEWAY_INTERFACE|^HTTP_HOST|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^URL)$", RegexOptions.Compiled);

        /// <summary>
        /// paramType is the type name of the lookup's first parameter and picks how the server
        /// variable name is found: "System.String" for lookup by name, "System.Int32" for lookup by
        /// index.
        /// </summary>
        public IgnoreSafeServerVariableValues(string paramType)
        {
            _paramType = paramType;
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // ParamArray is indexed without a null or length check, so a lookup with no arguments
            // throws here rather than returning false.
            if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE_VALUE && context.ParamArray[0] != null)
            {
                // Any other paramType never cancels.
                if (_paramType == "System.String")
                {
                    var serverVariableName = context.ParamArray[0] as string;
                    if (!string.IsNullOrEmpty(serverVariableName) && (WhitelistServerVariableNameRegex.IsMatch(serverVariableName)))
                    {
                        return true;
                    }
                }
                else if (_paramType == "System.Int32")
                {
                    // In the index form the name is read from the collection's keys, so ThisObject
                    // must be a NameValueCollection and the index must be in range, or this
                    // throws.
                    var index = (int)context.ParamArray[0];
                    var requestEntityMap = (NameValueCollection)context.ThisObject;
                    var serverVariableName = requestEntityMap.Keys[index];

                    if (!string.IsNullOrEmpty(serverVariableName) && (WhitelistServerVariableNameRegex.IsMatch(serverVariableName)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
