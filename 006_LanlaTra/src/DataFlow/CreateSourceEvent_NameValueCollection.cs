/*
 * Turns a NameValueCollection returned by a hooked call into a tainted source. The whole
 * collection gets one source event and trace. For header-like and WebApiBinding rules, each
 * remaining key also becomes its own source, typed as a header name. Keys are filtered first:
 * empty keys, header keys whose text is already in the string intern pool, and, when the
 * constructor flag is set, exact IIS server-variable names are all skipped. Collections and keys
 * already in the assess context's trace map are skipped too, so repeated calls do not create
 * duplicate sources.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using LanlaTra.Sensors;
using LanlaTra;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using DalteNo.Extensions;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
	public class CreateSourceEvent_NameValueCollection : ICreateSourceEvent
	{
		// This regex will ignore any request or header keys that are sent
		// by IIS based on the server characteristics and/or client's
		// request method. This list can be found here:
		// http://msdn2.microsoft.com/en-us/library/ms524602(VS.90).aspx
		private static readonly Regex _safeServerKeys = new Regex(
			@"^(" +
			@"ALL_HTTP" +
			@"|^ALL_RAW" +
			@"|^APP_POOL_ID" +
			@"|^APPL_MD_PATH" +
			@"|^APPL_PHYSICAL_PATH" +
			@"|^AUTH_PASSWORD" +
			@"|^AUTH_TYPE" +
			@"|^AUTH_USER" +
			@"|^CACHE_URL" +
			@"|^UNICODE_CACHE_URL" +
			@"|^CERT_COOKIE" +
			@"|^CERT_FLAGS" +
			@"|^CERT_ISSUER" +
			@"|^CERT_KEYSIZE" +
			@"|^CERT_SECRETKEYSIZE" +
			@"|^CERT_SERIALNUMBER" +
			@"|^CERT_SERVER_ISSUER" +
			@"|^CERT_SERVER_SUBJECT" +
			@"|^CERT_SUBJECT" +
			@"|^CONTENT_LENGTH" +
			@"|^CONTENT_TYPE" +
			@"|^GATEWAY_INTERFACE" +
			@"|^HTTP_ACCEPT" +
			@"|^HTTP_ACCEPT_ENCODING" +
			@"|^HTTP_ACCEPT_LANGUAGE" +
			@"|^HTTP_CACHE_CONTROL" +
			@"|^HTTP_CONNECTION" +
			@"|^HTTP_COOKIE" +
			@"|^HTTP_HOST" +
			@"|^HTTP_METHOD" +
			@"|^HTTP_REFERER" +
			@"|^HTTP_URL" +
			@"|^HTTP_USER_AGENT" +
			@"|^HTTP_VERSION" +
			@"|^HTTPS" +
			@"|^HTTPS_KEYSIZE" +
			@"|^HTTPS_SECRETKEYSIZE" +
			@"|^HTTPS_SERVER_ISSUER" +
			@"|^HTTPS_SERVER_SUBJECT" +
			@"|^HTTP_UPGRADE_INSECURE_REQUESTS" +
			@"|^INSTANCE_ID" +
			@"|^INSTANCE_META_PATH" +
			@"|^LOCAL_ADDR" +
			@"|^LOGON_USER" +
			@"|^PATH_INFO" +
			@"|^PATH_TRANSLATED" +
			@"|^QUERY_STRING" +
			@"|^REMOTE_ADDR" +
			@"|^REMOTE_HOST" +
			@"|^REMOTE_PORT" +
			@"|^REMOTE_USER" +
			@"|^REQUEST_METHOD" +
			@"|^SCRIPT_NAME" +
			@"|^SCRIPT_TRANSLATED" +
			@"|^SERVER_NAME" +
			@"|^SERVER_PORT" +
			@"|^SERVER_PORT_SECURE" +
			@"|^SERVER_PROTOCOL" +
			@"|^SERVER_SOFTWARE" +
			@"|^SSI_EXEC_DISABLED" +
			@"|^UNENCODED_URL" +
			@"|^UNMAPPED_REMOTE_USER" +
			@"|^URL" +
			@"|^URL_PATH_INFO" +
			@")$",
			RegexOptions.Compiled);

		/// <summary>
		/// Set once in the constructor. When it is false, which is the default, the server-key
		/// regex is never consulted.
		/// </summary>
		private bool _ignoreSafeServerKeys;

		public CreateSourceEvent_NameValueCollection(bool ignoreSafeServerKeys = false)
		{
			_ignoreSafeServerKeys = ignoreSafeServerKeys;
		}

		/// <summary>
		/// Returns null on every path; the events made here are passed to
		/// SourceTraceHelper.AddSourceTrace rather than returned to the caller.
		/// </summary>
		public AssessEvent[] ExecuteSensorEventLogic(SourceRule rule, ref DataFlowContext context, IAssessContext assessContext)
		{
			var nvc = context.ReturnObject as NameValueCollection;
			if (nvc == null)
				return null;

			AssessTrace s;
			// A collection already in the trace map was sourced earlier, so its keys are not
			// walked again.
			if (assessContext.TraceMap.TryGetValue(nvc, out s))
				return null;

			var tagRanges = SourceTraceHelper.CreateTagRangesForObject(rule);

			var clrArgs = SnapshotCreator.Instance.CaptureMethodCall(ref context, rule.SigInfo, true);

			var newEvent = AssessEventFactory.CreateForSource(rule, clrArgs, assessContext);
			newEvent.AddOperationProperty(rule.Operation);
			SourceTraceHelper.AddSourceTrace(nvc, newEvent, tagRanges, assessContext);

			for (int i = 0; i < nvc.Count; i++)
			{
				string key = nvc.Keys[i];
				// Null or empty keys are skipped, so string.IsInterned below never gets null. That
				// check uses ==, which is value equality for strings, so it skips any header key
				// whose text is in the intern pool, not only the pooled instance itself.
				if (string.IsNullOrEmpty(key))
					continue;
				//we try to change targeted instances but the http request objects users possibly use are internal
				//to aspnet, so now we do our best to extract certain keys as request keys
				if (
					rule.SourceType == InputOriginSourceType.HttpHeader
					&& string.IsInterned(key) == key
				)
					continue;
				if (_ignoreSafeServerKeys)
				{
					if (_safeServerKeys.IsMatch(key))
						continue;
				}

				// Only these three source types produce per-key events; for any other type the
				// loop does nothing beyond the filters.
				if (
					rule.SourceType == InputOriginSourceType.RequestHeader
					|| rule.SourceType == InputOriginSourceType.WebApiBinding
					|| rule.SourceType == InputOriginSourceType.HttpHeader
				)
				{
					AssessTrace keyTrace;
					// A key string that is already traced keeps its existing trace.
					if (!assessContext.TraceMap.TryGetValue(key, out keyTrace))
					{
						// key.Length - 1 is the index of the last character, for example 3 for the
						// key "Host".
						var keyRanges = SourceTraceHelper.CreateTagRanges(rule, key.Length - 1);
						var keyEvent = SourceTraceHelper.CreateSourceEvent(rule, ref context, key, assessContext);
						// HttpHeader rules label the key HttpHeaderName, while RequestHeader and
						// WebApiBinding rules label it RequestHeaderName.
						keyEvent.InputOriginSourceType = rule.SourceType == InputOriginSourceType.HttpHeader ?
							InputOriginSourceType.HttpHeaderName : InputOriginSourceType.RequestHeaderName;
						keyEvent.InputOriginSourceName = key;
						SourceTraceHelper.AddSourceTrace(key, keyEvent, keyRanges, assessContext);
					}
				}
			}

			return null;
		}
	}
}
