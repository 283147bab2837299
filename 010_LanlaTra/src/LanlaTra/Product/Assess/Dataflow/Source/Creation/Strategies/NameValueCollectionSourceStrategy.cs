/*
 * Marks a NameValueCollection as a taint source and then registers its individual keys. The whole
 * collection gets one object event. For any rule type other than SERVER_VARIABLE, each key that
 * passes the filters in ProcessKeys gets its own string event. Key events are labelled HEADER_KEY
 * for header rules and SERVER_VARIABLE otherwise. Key processing is retried when it throws
 * ArgumentException.
 */
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using Event = LanlaTra.Model.Trace.AssessEvent;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
	public class NameValueCollectionSourceStrategy : ISourceStrategy
	{
		/// <summary>
		/// When true, keys fully matching SafeServerKeys get no key event.
		/// </summary>
		private readonly bool _ignoreSafeServerKeys;

		private readonly SourceEventBuilder _eventBuilder;
		private readonly IAssessContextInserter _assessContextInserter;
		/// <summary>
		/// The pattern is anchored at both ends and used with IsMatch. The key must equal one of
		/// the listed names exactly and in upper case, because no IgnoreCase option is set.
		/// </summary>
		private static readonly Regex SafeServerKeys = new Regex(
			"^(ALL_HTTP|^ALL_RAW|^APP_POOL_ID|^APPL_MD_PATH|^APPL_PHYSICAL_PATH|^AUTH_PASSWORD|^AUTH_TYPE|^AUTH_USER|^CACHE_URL|^UNICODE_CACHE_URL|^CERT_COOKIE|^CERT_FLAGS|^CERT_ISSUER|^CERT_KEYSIZE|^CERT_SECRETKEYSIZE|^CERT_SERIALNUMBER|^CERT_SERVER_ISSUER|^CERT_SERVER_SUBJECT|^CERT_SUBJECT|^CONTENT_LENGTH|^CONTENT_TYPE|^GATEWAY_INTERFACE|^HTTP_ACCEPT|^HTTP_ACCEPT_ENCODING|^HTTP_ACCEPT_LANGUAGE|^HTTP_CACHE_CONTROL|^HTTP_CONNECTION|^HTTP_COOKIE|^HTTP_HOST|^HTTP_METHOD|^HTTP_REFERER|^HTTP_URL|^HTTP_USER_AGENT|^HTTP_VERSION|^HTTPS|^HTTPS_KEYSIZE|^HTTPS_SECRETKEYSIZE|^HTTPS_SERVER_ISSUER|^HTTPS_SERVER_SUBJECT|^HTTP_UPGRADE_INSECURE_REQUESTS|^INSTANCE_ID|^INSTANCE_META_PATH|^LOCAL_ADDR|^LOGON_USER|^PATH_INFO|^PATH_TRANSLATED|^QUERY_STRING|^REMOTE_ADDR|^REMOTE_HOST|^REMOTE_PORT|^REMOTE_USER|^REQUEST_METHOD|^SCRIPT_NAME|^SCRIPT_TRANSLATED|^SERVER_NAME|^SERVER_PORT|^SERVER_PORT_SECURE|^SERVER_PROTOCOL|^SERVER_SOFTWARE|^SSI_EXEC_DISABLED|^UNENCODED_URL|^UNMAPPED_REMOTE_USER|^URL|^URL_PATH_INFO)$",
				RegexOptions.Compiled
				);

		public NameValueCollectionSourceStrategy(
			SourceEventBuilder eventBuilder, 
			IAssessContextInserter assessContextInserter,
			bool ignoreSafeServerKeys = false)
		{
			_eventBuilder = eventBuilder;
			_assessContextInserter = assessContextInserter;
			_ignoreSafeServerKeys = ignoreSafeServerKeys;
		}

		public void Execute(SourceRule rule, ref DataflowContext context, object target)
		{
			if (target is NameValueCollection nvc)
			{
				var sensorEvent = _eventBuilder.BuildForObjectTarget(rule, nvc, ref context);
				// The object event is added first, so the collection stays registered even if key
				// processing later throws.
				if (sensorEvent != null)
				{
					_assessContextInserter.AddSource(nvc, sensorEvent);
				}

				if (rule.SourceType == InputOriginSourceType.SERVER_VARIABLE)
				{
					// It looks like all keys are safe for server variables
					return;
				}
				// retryCount rises before each attempt. An ArgumentException on attempts one to
				// three loops again, and on the fourth attempt the count is 4, so the exception is
				// rethrown.
				var retryCount = 0;
				var retry = true;
				while (retry)
				{
					try
					{
						retryCount++;
						ProcessKeys(rule, ref context, nvc);
						retry = false;
					}
					catch (ArgumentException)
					{
						// https://aspnetwebstack.codeplex.com/workitem/953, this seems to be a side effect of DevExpress
						if (retryCount > 3)
						{
							throw;
						}
					}
				}
			}
		}

		private void ProcessKeys(SourceRule rule, ref DataflowContext context, NameValueCollection nvc)
		{
			for (var i = 0; i < nvc.Keys.Count; i++)
			{
				var key = nvc.Keys[i];
				// For HEADER rules, a key that is itself the interned string instance is skipped.
				// Keys created at runtime are normally not interned and still get events.
				if (!string.IsNullOrEmpty(key)
					&& ((rule.SourceType != InputOriginSourceType.HEADER) || !ReferenceEquals(string.IsInterned(key), key))
					&& (!_ignoreSafeServerKeys || !SafeServerKeys.IsMatch(key)))
				{
					var keyEvent = _eventBuilder.BuildForStringTarget(rule, key, ref context);
					if (keyEvent != null)
					{
						// Any rule type other than HEADER reaching here labels the key as
						// SERVER_VARIABLE (the reported enum has no key variant for it).
						keyEvent.InputOriginSourceType =
							(rule.SourceType == InputOriginSourceType.HEADER)
								? InputOriginSourceType.HEADER_KEY
								: InputOriginSourceType.SERVER_VARIABLE;
						keyEvent.InputOriginSourceName = key;
						_assessContextInserter.AddSource(key, keyEvent);
					}
				}
			}
		}
	}
}
