using System;
using System.IO;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;

namespace LanlaTraNetFramework.Assess.DataFlow.Source
{

    /// <summary>
    /// Creates source events for the tainted part of a request path.
    /// </summary>
    public class RequestPathStrategy: ISourceStrategy
    {
        private readonly ISourceEventBuilder _eventBuilder;
        private readonly AssessContextInserter _assessContextInserter;
        private readonly Lazy<char[]> _invalidPathChars = new Lazy<char[]>(Path.GetInvalidPathChars);

        public RequestPathStrategy(ISourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter)
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            string path = target as string;
            // An empty path or the root "/" has no segment that could hold tainted data.
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                return;
            }

            int taintStart = GetIndexOfTaintedPath(path);
            // Index 0 or -1 means no divider past the first character. A path ending in an
            // extension, such as "/a/page.aspx", is a plain file request and is not tainted.
            if (taintStart <= 0 || DoesPathEndInExtension(path))
            {
                return;
            }

            AssessEvent assessEvent = _eventBuilder.BuildForStringTarget(rule, path, ref context, taintStart);
            if (assessEvent == null)
            {
                return;
            }
            // A zero-length tag at index 0 marks the untainted prefix, so a redirect to this path
            // is not reported as open.
            assessEvent.TagRanges.AddTagRange(0, 0, "PREFIXED_SAFE_REDIRECT");

            _assessContextInserter.AddSource(path, assessEvent);
        }

        private int GetIndexOfTaintedPath(string requestPath)
        {
            /* /WebFormPrefixedForm.aspx/Welcome
             * _________________________^ we want to find the last index of '/'
             * and return it +1
             *
             * /WebFormPrefixedForm.aspx/Welcome/
             * _________________________^
             *
             * When the path ends with a slash, that slash is skipped and the
             * divider before it is used.
             * If no divider past the first character is found, -1 is returned.
             * */
            int dividerIndex = requestPath.LastIndexOf('/');
            if (dividerIndex <= 0)
            {
                return -1;
            }

            if (dividerIndex == requestPath.Length - 1)
            {
                // For "/a/b/" the trailing slash is at 4; searching from 3 finds index 2, so taint
                // starts at 3 ("b/").
                dividerIndex = requestPath.LastIndexOf('/', dividerIndex - 1);
                if (dividerIndex <= 0)
                {
                    // we didn't find another divider, don't return
                    return -1;
                }
            }

            return dividerIndex + 1;
        }

        private bool DoesPathEndInExtension(string requestPath)
        {
            // Path.GetExtension throws on invalid path characters in .NET Framework, so such paths
            // are treated as having no extension.
            if (requestPath.IndexOfAny(_invalidPathChars.Value) != -1)
            {
                return false;
            }

            return !string.IsNullOrEmpty(Path.GetExtension(requestPath));
        }

    }
}
