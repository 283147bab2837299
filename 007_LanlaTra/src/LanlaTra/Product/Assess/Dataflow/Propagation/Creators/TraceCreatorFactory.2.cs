/*
 * Chooses the trace creator for a propagator rule: first by its tag command, then by exact method
 * signature, then by class and method patterns, and otherwise a normal creator. The constructor
 * collects the shared services the creators may need and resolves the application virtual path
 * once. Create builds a tag command from the rule up front and passes it to most creators, though
 * the string split, StringBuilder command and string array creators differ in which services they
 * receive.
 */
using DalteNo.Configurations;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Startup.Platform;
namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class TraceCreatorFactory : ITraceCreatorFactory
    {
        private readonly string _appVirtualPath;

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IConfiguration _config;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly IPropagationTraceBuilder _traceBuilder;
        private readonly TagCommandFactory _tagCommandFactory;
        private readonly INvcPropagationTagFilter _nvcPropagationTagFilter;

        public TraceCreatorFactory(IThreadDataContainer threadDataContainer,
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
            // Missing application info yields an empty path, which UriSourceTagRangeHelper turns
            // into "/" by appending a trailing slash.
            _appVirtualPath = appInfo == null ? string.Empty : appInfo.VirtualPath;

            _snapshotCreator = snapshotCreator;
            _threadDataContainer = threadDataContainer;
            _stackTraceCache = stackTraceCache;
            _traceBuilder = traceBuilder;
            _config = config;
            _nvcPropagationTagFilter = nvcPropagationFilter;
            _eventIdProvider = eventIdProvider;
            _tagCommandFactory = tagCommandFactory;
        }

        public ITraceCreator Create(PropagatorRule rule)
        {
            // Built before any branch is chosen, so the tag command factory runs for every rule,
            // even when the chosen creator never receives the command.
            var cmd = _tagCommandFactory.Create(rule);


            TagCommand command = rule.Command;
            // The command takes priority: a rule with one of these three commands gets its special
            // creator whatever its signature.
            switch (command)
            {
                case TagCommand.SB_REPLACE:
                    return new StringBuilderReplaceTraceCreator(rule, cmd, _threadDataContainer, _eventIdProvider, _config,
                        _snapshotCreator);
                case TagCommand.SB_SET_LENGTH:
                    return new StringBuilderSetLengthTraceCreator(rule, cmd, _threadDataContainer, _eventIdProvider,
                        _config, _snapshotCreator);
                case TagCommand.STRING_SPLIT:
                    return new StringSplitTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator,
                        _stackTraceCache);
            }

            // Signatures are compared as full exact strings, including return and parameter types,
            // so a signature written any other way falls through to the pattern checks below.
            switch (rule.MethodSignature)
            {
                case null:
                    // A rule without a signature skips the exact matches and goes on to the
                    // SigInfo checks.
                    break;
                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)":
                    return new NvcGetByStringIndexTraceCreator(rule, cmd, _traceBuilder, _threadDataContainer,
                        _nvcPropagationTagFilter);
                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)":
                    return new NVCGetByIntIndexTraceCreator(rule, cmd, _traceBuilder, _threadDataContainer,
                        _nvcPropagationTagFilter);
                case "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)":
                    return new NvcCopyNvcTraceCreator(rule, cmd, _traceBuilder);
                // These four Uri members share one creator, which can narrow tags to the part
                // after the application path or handler extension when the Uri came from an HTTP
                // request.
                case "System.String System.Uri.get_PathAndQuery()":
                case "System.String System.Uri.ToString()":
                case "System.String System.Uri.get_AbsoluteUri()":
                case "System.String System.Uri.get_OriginalString()":
                    return new UriStringTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator, _appVirtualPath,
                        cmd, _traceBuilder);
                case "System.Web.HttpCookie System.Web.HttpCookieCollection.Get(System.String)":
                    return new CookieValueTraceCreator(rule, cmd, _traceBuilder,
                        _threadDataContainer);
            }

            // StringBuilder Replace, Remove and Clear rules that were not already matched by their
            // command reach this creator.
            if (rule.SigInfo.ClassType == "System.Text.StringBuilder" &&
                (rule.SigInfo.MethodName == "Replace" || rule.SigInfo.MethodName == "Remove" ||
                 rule.SigInfo.MethodName == "Clear"))
                return new RemoveUntaggedTargetTraceCreator(rule, cmd, _traceBuilder, _threadDataContainer);

            // Any NameValueCollection method returning a string array goes to a dedicated creator
            // that also receives the method's first parameter type.
            if (rule.SigInfo.ReturnType == "System.String[]" &&
                rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
                return new StringArrayFromNvcTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator,
                    _stackTraceCache, rule.SigInfo.ParameterTypes[0]);

            // Every remaining rule uses the generic creator with the prebuilt tag command.
            return new NormalTraceCreator(rule, cmd, _traceBuilder);
        }
    }
}
