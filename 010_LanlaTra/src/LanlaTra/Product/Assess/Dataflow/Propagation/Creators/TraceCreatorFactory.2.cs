/*
 * Picks the trace-creator implementation for a propagator rule, injecting the shared services each
 * one needs. The tag command is built from the rule first, then the choice is made in a fixed
 * order: special tag commands, then exact method signatures, then StringBuilder edit methods, then
 * NameValueCollection methods returning string arrays, and finally a normal creator. The first
 * match wins, so a rule that fits several branches gets the earliest one.
 */
using System;
using NLog;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Startup.Platform;

using TagCommand = LanlaTra.Instrumentation.Policy.DataFlow.TagCommand;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
	public class TraceCreatorFactory : ITraceCreatorFactory
	{
		private readonly String _appVirtualPath;

		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IEventIdProvider _eventIdProvider;
		private readonly IConfiguration _config;
        private readonly ISnapshotCreator _snapshotCreator;
		private readonly IStackTraceCache _stackTraceCache;
		private readonly IPropagationTraceBuilder _traceBuilder;
		private readonly TagCommandFactory _tagCommandFactory;
        private readonly INvcPropagationTagFilter _nvcPropagationTagFilter;

		public TraceCreatorFactory(
			IThreadDataContainer threadDataContainer,
			IEventIdProvider eventIdProvider,
			IConfiguration config,
			ISnapshotCreator snapshotCreator,
			IStackTraceCache stackTraceCache,
			IPropagationTraceBuilder traceBuilder,
			TagCommandFactory tagCommandFactory,
			ISensorsEnvironment sensorsEnvironment,
            INvcPropagationTagFilter nvcPropagationFilter)
		{
            var appInfo = sensorsEnvironment.AppInfo;
            // With no app info the virtual path is empty, and the URI creator then works from just
            // "/".
            _appVirtualPath = appInfo == null ? String.Empty : appInfo.VirtualPath;
            _nvcPropagationTagFilter = nvcPropagationFilter;
			_threadDataContainer = threadDataContainer;
			_eventIdProvider = eventIdProvider;
			_config = config;
			_snapshotCreator = snapshotCreator;
			_stackTraceCache = stackTraceCache;
			_tagCommandFactory = tagCommandFactory;
			_traceBuilder = traceBuilder;
		}

		public ITraceCreator Create(PropagatorRule rule)
		{
			// The tag command is built for every rule, even for creators below that do not take
			// it.
			var tagCommand = _tagCommandFactory.Create(rule);

			// Command-based choices are checked before signatures, so these commands override any
			// signature match further down.
			switch (rule.Command)
			{
				case TagCommand.SB_SET_LENGTH:
					return new StringBuilderSetLengthTraceCreator(
						rule,
						tagCommand,
						_threadDataContainer,
						_eventIdProvider,
						_config,
						_snapshotCreator);

				case TagCommand.REPLACE_STRING_SB:
					return new StringBuilderReplaceTraceCreator(
						rule,
						tagCommand,
						_threadDataContainer,
						_eventIdProvider,
						_config,
						_snapshotCreator);

				case TagCommand.STATIC_STRING_SPLIT:
					return new StringSplitTraceCreator(
						rule,
						_threadDataContainer,
						_eventIdProvider,
						_config,
						_snapshotCreator,
						_stackTraceCache);
			}

			var sig = rule.MethodSignature;

			if (sig != null)
			{
				// Signatures are compared as exact strings, so any difference in spelling or
				// spacing falls through to the later checks.
				switch (sig)
				{
					case "System.String System.Uri.ToString()":
					case "System.String System.Uri.get_AbsoluteUri()":
					case "System.String System.Uri.get_PathAndQuery()":
					case "System.String System.Uri.get_OriginalString()":
						return new UriStringTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator, _appVirtualPath, tagCommand, _traceBuilder);

					case "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)":
						return new NvcGetByStringIndexTraceCreator(rule, tagCommand, _traceBuilder, _threadDataContainer, _nvcPropagationTagFilter);

					case "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)":
						return new NVCGetByIntIndexTraceCreator(rule, tagCommand, _traceBuilder, _threadDataContainer, _nvcPropagationTagFilter);

					case "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)":
						return new NvcCopyNvcTraceCreator(rule, tagCommand, _traceBuilder);

					case "System.Web.HttpCookie System.Web.HttpCookieCollection.Get(System.String)":
						return new CookieValueTraceCreator(rule, tagCommand, _traceBuilder, _threadDataContainer);
				}
			}
			
			// Replace, Remove and Clear on StringBuilder get a creator that also handles targets
			// without tags, whatever their signature.
			if (rule.SigInfo.ClassType == "System.Text.StringBuilder" &&
			    (rule.SigInfo.MethodName == "Replace"
			     || rule.SigInfo.MethodName == "Remove"
			     || rule.SigInfo.MethodName == "Clear"))
			{
				return new RemoveUntaggedTargetTraceCreator(rule, tagCommand, _traceBuilder, _threadDataContainer);
			}

			// Only the first parameter type is passed on, so these rules must declare at least one
			// parameter or indexing throws.
			if (rule.SigInfo.ReturnType == "System.String[]"
			    && rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
			{
				return new StringArrayFromNvcTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator, _stackTraceCache, rule.SigInfo.ParameterTypes[0]);
			}

			// Any rule not matched above gets the normal creator.
			return new NormalTraceCreator(rule, tagCommand, _traceBuilder);
		}
	}
}
