/*
 * Picks the trace creator for a propagator rule and hands each creator only the shared services it
 * uses. Checks run in a fixed order and the first match wins. Rules for string splitting and the
 * StringBuilder set-length and replace tag commands are checked first. Exact signatures for Uri
 * string getters, cookie lookup and NameValueCollection accessors come next. Then come
 * StringBuilder Replace/Remove/Clear by class and method name, then NameValueCollection methods
 * that return string arrays and take parameters. Every other rule gets a normal creator.
 */
using System;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators {
	public class TraceCreatorFactory : ITraceCreatorFactory {
		/// <summary>
		/// Application virtual path, set to empty when the environment reports no app info; the Uri
		/// creator uses it to find the app path inside request URLs.
		/// </summary>
		private readonly string _appVirtualPath;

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
			INvcPropagationTagFilter nvcPropagationFilter
		){
			SensorsApplicationInfo appData = sensorsEnvironment.AppInfo;
			_appVirtualPath = appData == null ? string.Empty : appData.VirtualPath;
			_threadDataContainer = threadDataContainer;
			_eventIdProvider = eventIdProvider;
			_config = config;
			_snapshotCreator = snapshotCreator;
			_stackTraceCache = stackTraceCache;
			_traceBuilder = traceBuilder;
			_tagCommandFactory = tagCommandFactory;
			_nvcPropagationTagFilter = nvcPropagationFilter;
		}

		public ITraceCreator Create(PropagatorRule rule){
			TagCommand command = rule.Command;
			// The tag command is built for every rule, even when the chosen creator, such as the
			// split or string-array one, does not take it.
			ITagCommand tagCommand = _tagCommandFactory.Create(rule);
			if (command == TagCommand.STRING_SPLIT) {
				return new StringSplitTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator, _stackTraceCache);
			} else if (command == TagCommand.SB_SET_LENGTH) {
				return new StringBuilderSetLengthTraceCreator(rule, tagCommand, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator);
			} else if (command == TagCommand.REPLACE_STRING_SB) {
				return new StringBuilderReplaceTraceCreator(rule, tagCommand, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator);
			}

			// A null signature skips the exact-match switch, and a signature that matches no case
			// falls through to the name-based checks below.
			string signature = rule.MethodSignature;
			if (signature != null) {
				switch (signature) {
					case "System.String System.Uri.ToString()":
					case "System.String System.Uri.get_AbsoluteUri()":
					case "System.String System.Uri.get_PathAndQuery()":
					case "System.String System.Uri.get_OriginalString()":
						return new UriStringTraceCreator(
							rule,
							_threadDataContainer,
							_eventIdProvider,
							_config,
							_snapshotCreator,
							_appVirtualPath,
							tagCommand,
							_traceBuilder
						);
					// Cookie and NameValueCollection getters get the thread data container, and
					// the NameValueCollection getters also get the tag filter;
					// NameValueCollection.Add(NameValueCollection) gets neither.
					case "System.Web.HttpCookie System.Web.HttpCookieCollection.Get(System.String)":
						return new CookieValueTraceCreator(rule, tagCommand, _traceBuilder, _threadDataContainer);
					case "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)":
						return new NVCGetByIntIndexTraceCreator(rule, tagCommand, _traceBuilder, _threadDataContainer, _nvcPropagationTagFilter);
					case "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)":
						return new NvcGetByStringIndexTraceCreator(rule, tagCommand, _traceBuilder, _threadDataContainer, _nvcPropagationTagFilter);
					case "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)":
						return new NvcCopyNvcTraceCreator(rule, tagCommand, _traceBuilder);
				}
			}
			
			// Reached only when no command or signature case matched, so a Replace rule with the
			// REPLACE_STRING_SB command has already been taken above and this branch catches the
			// other Replace, Remove and Clear rules.
			if ((rule.SigInfo.ClassType == "System.Text.StringBuilder") && ((rule.SigInfo.MethodName == "Replace") || (rule.SigInfo.MethodName == "Remove") || (rule.SigInfo.MethodName == "Clear"))) {
				return new RemoveUntaggedTargetTraceCreator(rule, tagCommand, _traceBuilder, _threadDataContainer);
			}

			// Collection methods returning string arrays; the first parameter type is passed on,
			// so parameterless ones such as get_AllKeys take the fallback.
			if ((rule.SigInfo.ReturnType == "System.String[]") && rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection" && rule.SigInfo.ParameterTypes.Length != 0) {
				return new StringArrayFromNvcTraceCreator(
					rule,
					_threadDataContainer,
					_eventIdProvider,
					_config,
					_snapshotCreator,
					_stackTraceCache,
					rule.SigInfo.ParameterTypes[0]
				);
			}

			// All rules not matched above fall back here, including parameterless
			// NameValueCollection string-array methods. The fallback creator uses only the tag
			// command and the trace builder.
			return new NormalTraceCreator(rule, tagCommand, _traceBuilder);
		}
	}
	
}
