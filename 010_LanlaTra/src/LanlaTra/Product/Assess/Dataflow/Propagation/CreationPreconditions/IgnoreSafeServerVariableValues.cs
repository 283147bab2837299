/*
 * Cancels propagation of server variable values whose variable name is on a fixed allowlist. It
 * applies only when the first previous trace's top event came from a server variable. The name
 * comes from the first call argument: used directly when the parameter type is System.String, or
 * used as an index into the keys of the NameValueCollection the call was made on when it is
 * System.Int32. Any other parameter type never cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class IgnoreSafeServerVariableValues : IBeforeCreateTraceCondition
    {
        /// <summary>
        /// Matches a whole name against the listed names, case-sensitively: "HTTP_HOST" matches,
        /// while "http_host" and "HTTP_HOST_X" do not.
        /// </summary>
        public static Regex AllowlistServerVariableNameRegex = new Regex("^(APP_POOL_ID|" +
                                                                         "^APPL_MD_PATH|" +
                                                                         "^APPL_PHYSICAL_PATH|" +
                                                                         "^AUTH_TYPE|" +
                                                                         "^CACHE_URL|" +
                                                                         "^CERT_COOKIE|" +
                                                                         "^CERT_FLAGS|" +
                                                                         "^CERT_ISSUER|" +
                                                                         "^CERT_KEYSIZE|" +
                                                                         "^CERT_SECRETKEYSIZE|" +
                                                                         "^CERT_SERIALNUMBER|" +
                                                                         "^CERT_SERVER_ISSUER|" +
                                                                         "^CERT_SUBJECT|" +
                                                                         "^GATEWAY_INTERFACE|" +
                                                                         "^HTTP_HOST|" +
                                                                         "^HTTPS|" +
                                                                         "^HTTPS_KEYSIZE|" +
                                                                         "^HTTPS_SECRETKEYSIZE|" +
                                                                         "^HTTPS_SERVER_ISSUER|" +
                                                                         "^HTTPS_SERVER_SUBJECT|" +
                                                                         "^INSTANCE_ID|" +
                                                                         "^INSTANCE_META_PATH|" +
                                                                         "^LOCAL_ADDR|" +
                                                                         "^LOGON_USER|" +
                                                                         "^PATH_INFO|" +
                                                                         "^PATH_TRANSLATED|" +
                                                                         "^REMOTE_ADDR|" +
                                                                         "^REMOTE_HOST|" +
                                                                         "^REMOTE_PORT|" +
                                                                         "^SCRIPT_NAME|" +
                                                                         "^SCRIPT_TRANSLATED|" +
                                                                         "^SERVER_NAME|" +
                                                                         "^SERVER_PORT|" +
                                                                         "^SERVER_PORT_SECURE|" +
                                                                         "^SERVER_PROTOCOL|" +
                                                                         "^SERVER_SOFTWARE|" +
                                                                         "^SSI_EXEC_DISABLED|" +
                                                                         "^URL)$", RegexOptions.Compiled);

        /// <summary>
        /// Parameter type of the wrapped NameValueCollection method, fixed per rule by the factory;
        /// it selects how the first argument is read.
        /// </summary>
        private readonly string _paramType;
        public IgnoreSafeServerVariableValues(string paramType)
        {
            _paramType = paramType;
        }

        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Expects previousTraces and ParamArray each to hold at least one element, as both are
            // read at index 0.
            if (previousTraces[0].TopEvent.InputOriginSourceType != InputOriginSourceType.SERVER_VARIABLE) return false;

            // A null first argument never cancels, which also keeps the Int32 unboxing below from
            // running on null.
            if (context.ParamArray[0] == null) return false;

            if (_paramType == "System.String")
            {
                var paramString = context.ParamArray[0] as string;

                // Null or empty names propagate; otherwise the name alone decides, so a
                // Get("SERVER_PORT") call is cancelled.
                return !string.IsNullOrEmpty(paramString) && AllowlistServerVariableNameRegex.IsMatch(paramString);
            }

            if (_paramType != "System.Int32") return false;

            // Example: for Get(2) on a collection whose keys are ALL_HTTP, HTTPS, URL, index 2
            // resolves to URL, which is on the allowlist, so propagation is cancelled. ThisObject
            // must be a NameValueCollection and the index must fall within its key count.
            var index = (int)context.ParamArray[0];
            var paramValue = ((NameValueCollection) context.ThisObject).Keys[index];

            // A null or empty key at that index does not cancel.
            if (!string.IsNullOrEmpty(paramValue))
                return AllowlistServerVariableNameRegex.IsMatch(paramValue);

            return false;
        }
    }
}
