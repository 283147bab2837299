/*
 * Cancels propagation of a NameValueCollection read when the first previous trace's top event came
 * from a server variable and the variable's name is on a fixed list. The name comes from the first
 * call argument. For a String parameter it is read directly, and for an Int32 parameter it is used
 * as an index into the collection's keys.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreSafeServerVariableValues : IBeforeCreateTraceCondition
    {
        /// <summary>
        /// This is the declared type of the first parameter, which picks how the name is recovered.
        /// Any type other than String or Int32 never cancels.
        /// </summary>
        private readonly string _paramType;

        /// <summary>
        /// Server variables that contain values unimportant for trace building (we want to allow other header values and
        /// cookies to propagate).
        ///
        /// https://docs.microsoft.com/en-us/iis/configuration/system.webserver/tracing/tracefailedrequests/traceareas/add#definition
        /// </summary>
        public static Regex AllowlistServerVariableNameRegex = new Regex(
            @"^(APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_TYPE|^CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SUBJECT|^GATEWAY_INTERFACE|^HTTP_HOST|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^URL)$",
            RegexOptions.Compiled);

        public IgnoreSafeServerVariableValues(string paramType)
        {
            _paramType = paramType;
        }

        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            // Any origin other than SERVER_VARIABLE leaves propagation alone.
            var origin = previousTraces[0].TopEvent.InputOriginSourceType;
            if (origin != InputOriginSourceType.SERVER_VARIABLE)
            {
                return false;
            }

            if (context.ParamArray[0] == null)
            {
                return false;
            }

            string serverVariableName;
            switch (_paramType)
            {
                case "System.String":
                    serverVariableName = context.ParamArray[0] as string;
                    // The match is anchored and case-sensitive: "SERVER_NAME" cancels, while
                    // "server_name" and "SERVER_NAME_X" do not.
                    if (!string.IsNullOrEmpty(serverVariableName) &&
                        AllowlistServerVariableNameRegex.IsMatch(serverVariableName))
                    {
                        return true;
                    }
                    return false;

                // Integer overload on GetKey
                case "System.Int32":
                    // Example: Get(2) on a collection whose third key is "REMOTE_ADDR" cancels,
                    // while a null key or one not on the list does not.
                    var index = (int) context.ParamArray[0];
                    var key = ((NameValueCollection) context.ThisObject).Keys[index];
                    if (!string.IsNullOrEmpty(key) && AllowlistServerVariableNameRegex.IsMatch(key))
                    {
                        return true;
                    }
                    return false;
            }

            return false;
        }
    }
}
