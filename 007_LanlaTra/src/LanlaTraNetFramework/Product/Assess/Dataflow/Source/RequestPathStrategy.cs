using LanlaTra.Assess.DataFlow.Source.Creation;
using System;
using System.IO;
using DalteNo.Policy.Dataflow;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Source.Creation;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Source
{
    /// <summary>
    /// Marks the final segment of an extensionless request path as untrusted, so "/orders/123"
    /// taints "123" but "/site/app.js" and "/" are skipped.
    /// </summary>
    public class RequestPathStrategy : ISourceStrategy
    {
        private readonly ISourceEventBuilder _eventBuilder;

        private readonly IAssessContextInserter _assessContextInserter;

        private readonly Lazy<char[]> _invalidPathChars;

        public RequestPathStrategy(ISourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
        {
            // We get the System.IO.Path.GetInvalidPathChars method via lazy initialization to avoid
            // issues with Assess blocking certain threads
            _invalidPathChars = new Lazy<char[]>(Path.GetInvalidPathChars);
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            // get the source value
            var requestPath = target as string;

            if (string.IsNullOrEmpty(requestPath) || requestPath == "/")
            {
                return;
            }

            var startIndex = this.GetIndexOfTaintedPath(requestPath);
            // Index 0 never occurs here; -1 means there is no segment after a non-leading slash,
            // so "/home" is not tracked.
            if (startIndex <= 0)
            {
                return;
            }

            // paths that end on a file extension are not tracked
            if (this.DoesPathEndInExtension(requestPath))
            {
                return;
            }

            // The event covers the string from startIndex onward; a null event means the builder
            // declined to create a source.
            var assessEvent = _eventBuilder.BuildForStringTarget(rule, requestPath, ref context, startIndex);
            if (assessEvent == null)
            {
                return;
            }

            // The zero-length range at offset 0 tags the whole value with PrefixedSafeRedirect,
            // since the path always begins with the application's own prefix.
            assessEvent.TagRanges?.AddTagRange(0, 0, EventTag.PrefixedSafeRedirect);
            _assessContextInserter.AddSource(requestPath, assessEvent);
        }

        /// <summary>
        /// Returns the index of the last part of the request path, if it should be tagged (/foobar/file.js)
        /// 
        /// If no slash is found, or the only slash is at the start: returns -1.
        /// If the url ends with a slash (/), the slash before it is used instead; if there is none after the start: returns -1.
        /// Otherwise, returns just after the last slash. (/foobar/file.js would return 8, pointing: '/foobar/|file.js')
        /// </summary>
        private int GetIndexOfTaintedPath(string requestPath)
        {
            var lastSlashIndex = requestPath.LastIndexOf('/');

            // no slash found, or only a leading slash
            if (lastSlashIndex <= 0)
            {
                return -1;
            }

            // This is the case where the URL ends in a trailing slash, so we look at the slash before it
            if (lastSlashIndex == requestPath.Length - 1)
            {
                // Searching from lastSlashIndex - 1 skips the trailing slash, so "/a/b/" finds the
                // slash at index 2 and returns 3.
                lastSlashIndex = requestPath.LastIndexOf('/', lastSlashIndex - 1);
                if (lastSlashIndex <= 0)
                {
                    return -1;
                }
            }

            // make sure path contains valid content
            if (requestPath.Length - lastSlashIndex <= 0)
            {
                return -1;
            }
            else
            {
                // index should come after the last slash
                return ++lastSlashIndex;
            }
        }

        private bool DoesPathEndInExtension(string requestPath)
        {
            // Path.GetExtension throws on invalid path characters in .NET Framework, so the
            // extension check only runs when none are present; such paths are treated as having no
            // extension and are tracked.
            var invalidCharIndex = requestPath.IndexOfAny(this._invalidPathChars.Value);
            var invalidCharNotFound = -1;
            if (invalidCharIndex == invalidCharNotFound)
            {
                if (!string.IsNullOrEmpty(Path.GetExtension(requestPath)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
