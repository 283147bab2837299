/*
 * Picks the trace creator that handles one propagator rule. The tag command is built from the rule
 * first and handed to most creators. The rule is then matched in a fixed order: special tag
 * commands, then exact method signatures, then class, method name and return type checks, with a
 * general creator as the last fallback. The services given to the constructor are passed on to the
 * creators it builds, so those creators share the same instances.
 */
using System.Collections.Specialized;
using System.Text;
using System.Web;
using LanlaTra.Common;
using LanlaTra.Instrumentation.Lib.Model;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using LanlaTra.Startup.Platform;
using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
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
            // Falls back to an empty path when the environment has no application info; this value
            // only reaches the Uri creator, whose range helper turns an empty path into "/".
            _appVirtualPath = appInfo == null ? string.Empty : appInfo.VirtualPath;
            _nvcPropagationTagFilter = nvcPropagationFilter;
            _stackTraceCache = stackTraceCache;
            _eventIdProvider = eventIdProvider;
            _config = config;
            _snapshotCreator = snapshotCreator;
            _threadDataContainer = threadDataContainer;
            _tagCommandFactory = tagCommandFactory;
            _traceBuilder = traceBuilder;
        }

        public ITraceCreator Create(PropagatorRule rule)
        {
            // The command is built for every rule, even for the creators below that are not given
            // it.
            var command = _tagCommandFactory.Create(rule);
            var tagCommand = rule.Command;
            // Tag command checks come first, so a rule with one of these three commands gets its
            // special creator whatever its method signature is.
            if (tagCommand == TagCommand.REPLACE_STRING_SB)
                return new StringBuilderReplaceTraceCreator(rule, command, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator);
            if (tagCommand == TagCommand.STRING_SPLIT)
                return new StringSplitTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator, _stackTraceCache);
            if (tagCommand == TagCommand.SB_SETLENGTH)
                return new StringBuilderSetLengthTraceCreator(rule, command, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator);
            // Signatures are compared as exact strings, so any difference in spacing or type
            // naming in the rule misses these cases and falls to the default branch.
            switch (rule.MethodSignature)
            {
                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)":
                    return new NvcGetByStringIndexTraceCreator(rule, command, _traceBuilder, _threadDataContainer, _nvcPropagationTagFilter);
                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)":
                    return new NVCGetByIntIndexTraceCreator(rule, command, _traceBuilder, _threadDataContainer, _nvcPropagationTagFilter);
                case "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)":
                    return new NvcCopyNvcTraceCreator(rule, command, _traceBuilder);
                // All four string views of a Uri share one creator, which can narrow tags to the
                // application-relative part of the string.
                case "System.String System.Uri.ToString()":
                case "System.String System.Uri.get_AbsoluteUri()":
                case "System.String System.Uri.get_PathAndQuery()":
                case "System.String System.Uri.get_OriginalString()":
                    return new UriStringTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator, _appVirtualPath, command, _traceBuilder);
                case "System.Web.HttpCookie System.Web.HttpCookieCollection.Get(System.String)":
                    return new CookieValueTraceCreator(rule, command, _traceBuilder, _threadDataContainer);
                default:
                    // Any StringBuilder Replace, Remove or Clear overload not caught above lands
                    // here, whatever its parameters.
                    if (rule.SigInfo.ClassType == "System.Text.StringBuilder"
                        && (rule.SigInfo.MethodName == "Replace" || rule.SigInfo.MethodName == "Remove" || rule.SigInfo.MethodName == "Clear"))
                    {
                        return new RemoveUntaggedTargetTraceCreator(rule, command, _traceBuilder, _threadDataContainer);
                    }
                    // NameValueCollection methods returning string arrays get an array-aware
                    // creator; it reads the first parameter type, so a matching rule must declare
                    // at least one parameter.
                    if (rule.SigInfo.ReturnType == "System.String[]" && rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
                    {
                        return new StringArrayFromNvcTraceCreator(rule, _threadDataContainer, _eventIdProvider, _config, _snapshotCreator, _stackTraceCache, rule.SigInfo.ParameterTypes[0]);
                    }

                    // Every rule not matched above gets the general creator, built with the same
                    // command and trace builder.
                    return new NormalTraceCreator(rule, command, _traceBuilder);
            }
        }

    }
}
