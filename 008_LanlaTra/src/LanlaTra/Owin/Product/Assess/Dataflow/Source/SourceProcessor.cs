/*
 * Registers parts of an incoming OWIN request as dataflow sources so later tracking can follow
 * them. AddSources visits the query collection, cookies, headers, path pieces and body in that
 * order. Each Process method builds its own DataflowContext holding the request and passes every
 * string or stream to AddStringSource or AddStreamSource. Those helpers ask the SourceEventBuilder
 * for a trace event and, only when one comes back, hand the target and event to the
 * IAssessContextInserter. Within one Process method the context is passed by ref and reused, so
 * ReturnObject and ParamArray are overwritten item by item.
 */
using System;
using System.IO;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using LanlaTra.Product.Assess.Dataflow.Source.Creation;
using Microsoft.Owin;
using NLog;

namespace LanlaTra.Owin.Product.Assess.Dataflow.Source
{
	/// <inheritdoc />
	public class SourceProcessor : ISourceProcessor
	{
		/// <summary>
		/// Used only to warn about an unexpected first character on a prefix-tagged target.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger("SourceProcessor");
		private readonly SourceEventBuilder _eventBuilder;
		private readonly IAssessContextInserter _assessContextInserter;

		/// <summary>
		/// Both collaborators are stored without null checks; every source goes through them.
		/// </summary>
		public SourceProcessor(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
		{
			_eventBuilder = eventBuilder;
			_assessContextInserter = assessContextInserter;
		}

		/// <inheritdoc />
		public void AddSources(IOwinRequest httpRequest)
		{
			// The order here fixes the order in which sources reach the inserter for one request.
			ProcessQueryCollection(httpRequest);
			ProcessCookies(httpRequest);
			ProcessHeaders(httpRequest);
			ProcessPath(httpRequest);
			ProcessBody(httpRequest);
		}

		private void ProcessPath(IOwinRequest httpRequest)
		{
			// The three calls below share one context; ParamArray stays null and no origin name is
			// passed. Only PathBase and Path get the redirect prefix tag, not QueryString.
			var dataflowContext = new DataflowContext(null, httpRequest, null, null);

			var pathBase = httpRequest.PathBase;
			// An empty PathBase still gets an event if the builder returns one, but gets no tag
			// range, because AddStringSource only tags non-empty targets.
			AddStringSource(pathBase.Value, SourceRules.PathBaseRule, ref dataflowContext, null, true);

			var path = httpRequest.Path;
			AddStringSource(path.Value, SourceRules.PathRule, ref dataflowContext, null, true);

			var queryString = httpRequest.QueryString;
			AddStringSource(queryString.Value, SourceRules.QueryStringRule, ref dataflowContext);
		}

		private void ProcessQueryCollection(IOwinRequest httpRequest)
		{
			var dataflowContext = new DataflowContext(null, httpRequest, null, null);

			var dict = httpRequest.Query;
			if (dict == null)
			{
				return;
			}

			foreach (var queryValue in dict)
			{
				var key = queryValue.Key;
				var values = queryValue.Value;
				// ParamArray is reset per key, so the key event and all its value events carry
				// that key.
				dataflowContext.ParamArray = new object[] { key };
				AddStringSource(key, SourceRules.QueryStringKeyRule, ref dataflowContext, key);
				// Each value becomes its own source; e.g. ?a=1&a=2 yields one key event for "a"
				// and value events for "1" and "2", all with origin name "a".
				for (var i = 0; i < values.Length; i++)
				{
					var value = values[i];
					AddStringSource(value, SourceRules.QueryStringValueRule, ref dataflowContext, key);
				}
			}
		}

		private void ProcessHeaders(IOwinRequest httpRequest)
		{
			var dataflowContext = new DataflowContext(null, httpRequest, null, null);

			var headers = httpRequest.Headers;
			if (headers == null)
			{
				return;
			}

			foreach (var header in headers)
			{
				var key = header.Key;
				if (string.IsNullOrWhiteSpace(key))
				{
					continue;
				}
				var values = header.Value;

				// A Host header is skipped entirely: neither its key nor its values become
				// sources.
				var isHost = string.Equals("host", key, StringComparison.OrdinalIgnoreCase);
				if (!isHost)
				{
					dataflowContext.ParamArray = new object[] { key };
					AddStringSource(key, SourceRules.HeaderKeyRule, ref dataflowContext, key);
					var isReferrer = string.Equals(key, "Referer", StringComparison.OrdinalIgnoreCase);

					// The Referer rules carry the XSS tag, while the general header rules carry no
					// tags.
					var sourceRule = isReferrer ? SourceRules.RefererHeaderValueRule : SourceRules.HeaderValueRule;
					for (var i = 0; i < values.Length; i++)
					{
						var value = values[i];
						AddStringSource(value, sourceRule, ref dataflowContext, key);
					}
					// A multi-valued header also adds the indexer's combined string as one more
					// source. E.g. two values "x" and "y" give two value events plus one
					// joined-value event.
					if (values.Length > 1)
					{
						var commaSeparatedRule = isReferrer
							? SourceRules.ReferrerHeaderCommaSeparatedValueRule
							: SourceRules.HeaderCommaSeparatedValueRule;
						var joinedValue = headers[key];
						AddStringSource(joinedValue, commaSeparatedRule, ref dataflowContext, key);
					}
				}
			}
		}

		private void ProcessCookies(IOwinRequest httpRequest)
		{
			var dataflowContext = new DataflowContext(null, httpRequest, null, null);

			var cookies = httpRequest.Cookies;
			if (cookies == null)
			{
				return;
			}

			foreach (var cookie in cookies)
			{
				var key = cookie.Key;
				var value = cookie.Value;
				// Keys that are null, empty or whitespace are skipped before either the key or the
				// value is added.
				if (string.IsNullOrWhiteSpace(key))
				{
					continue;
				}
				
				dataflowContext.ParamArray = new object[] { key };
				AddStringSource(key, SourceRules.CookieKeyRule, ref dataflowContext, key);
				AddStringSource(value, SourceRules.CookieValueRule, ref dataflowContext, key);
			}
		}

		private void ProcessBody(IOwinRequest httpRequest)
		{
			var dataflowContext = new DataflowContext(null, httpRequest, null, null);

			if (httpRequest.Body == null)
			{
				return;
			}

			// The stream object itself is the source; its contents are not read here.
			AddStreamSource(httpRequest.Body, SourceRules.BodyRule, ref dataflowContext);
		}

		private void AddStringSource(
			string target,
			SourceRule rule,
			ref DataflowContext context,
			string inputOriginSourceName = null,
			bool prefixSafeRedirect = false)
		{
			// ReturnObject is set before building, so the builder sees the target as the returned
			// value.
			context.ReturnObject = target;
			var traceEvent = _eventBuilder.BuildForStringTarget(rule, target, ref context, 0);
			// A null event means the builder produced nothing for this target, so nothing is
			// inserted or tagged.
			if (traceEvent == null)
			{
				return;
			}

			// Path sources pass no name and keep whatever the builder set.
			if (inputOriginSourceName != null)
			{
				traceEvent.InputOriginSourceName = inputOriginSourceName;
			}

			if (prefixSafeRedirect)
			{
				//surround the target in a range, instead of simply using the target as the range value
				//this prevents unscrupulous hackers from crafting a request that bypasses our redirect safety tagging
				if (target.Length > 0)
				{
					// The warning is only a log entry; the tag below is added whatever the first
					// character is.
					var firstChar = target[0];
					switch (firstChar)
					{
						case '/':
						case '?':
							break;
						default:
							Logger.Warn($"Unexpected Prefix: '{firstChar}' " +
										$"(Expected '/' or '?') in \"{target}\" for Rule: {rule.GetType().Name}");
							break;
					}
					// Adds the PrefixedSafeRedirect tag with a range that starts and ends at 0,
					// rather than one spanning the whole target.
					traceEvent.TagRanges.AddTagRange(0, 0, EventTag.PrefixedSafeRedirect);
				}
			}

			// The target string is the value the inserter links to this event.
			_assessContextInserter.AddSource(target, traceEvent);
		}

		private void AddStreamSource(
			Stream target,
			SourceRule rule,
			ref DataflowContext context,
			string inputOriginSourceName = null)
		{
			// Mirrors AddStringSource without redirect tagging, using the object-target builder
			// for the stream.
			context.ReturnObject = target;
			var traceEvent = _eventBuilder.BuildForObjectTarget(rule, target, ref context);
			if (traceEvent == null)
			{
				return;
			}

			if (inputOriginSourceName != null)
			{
				traceEvent.InputOriginSourceName = inputOriginSourceName;
			}

			_assessContextInserter.AddSource(target, traceEvent);
		}
	}
}
