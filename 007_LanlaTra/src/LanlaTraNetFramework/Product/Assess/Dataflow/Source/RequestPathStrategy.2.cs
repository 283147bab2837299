/*
 * Marks the last segment of a request path as a tainted source. Execute drops a path when it is
 * null or empty, when it is "/", when it has fewer than two segments, or when it ends in a file
 * extension. For any other path it asks the event builder for a source event that starts at that
 * last segment. It then tags the event and hands it to the assess context inserter.
 * GetIndexOfTaintedPath and DoesPathEndInExtension are the two checks that decide whether a path
 * is kept.
 */
using System;
using System.IO;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source.Creation;
using LanlaTra.Product.Assess.DataFlow.Source.Creation.Strategies;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Source
{
    public class RequestPathStrategy : ISourceStrategy
    {
        private readonly ISourceEventBuilder _eventBuilder;
        private readonly IAssessContextInserter _assessContextInserter;
        /// <summary>
        /// Built on first use, and then reused by every later call to DoesPathEndInExtension.
        /// </summary>
        private readonly Lazy<char[]> _invalidPathChars = new Lazy<char[]>(Path.GetInvalidPathChars);

        public RequestPathStrategy
        (
            ISourceEventBuilder eventBuilder,
            IAssessContextInserter assessContextInserter
        )
        {
            _eventBuilder = eventBuilder;
            _assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            var path = target as string;

            if (path == null || string.IsNullOrEmpty(path))
            {
                return;
            }

            //// These paths would not probably not be useful.
            if (path == "/")
            {
                return;
            }

            // For "/a/b/" this is 3, the start of "b/". Zero or less means the path has no segment
            // after a non-leading slash.
            var index = GetIndexOfTaintedPath(path);

            if (index <= 0)
            {
                return;
            }

            //// Not trackable unless we do an entire split.
            if (DoesPathEndInExtension(path))
            {
                return;
            }

            // The index tells the builder where the tainted part of the path begins. A null result
            // ends the method without adding a source.
            var pathEvent  = _eventBuilder.BuildForStringTarget(rule, path, ref context, index);

            if (pathEvent == null)
            {
                return;
            }

            // Adds a zero-length PrefixedSafeRedirect tag at offset 0. This happens only when the
            // event carries a TagRanges object.
            pathEvent.TagRanges?.AddTagRange(0, 0, EventTag.PrefixedSafeRedirect);
            _assessContextInserter.AddSource(path, pathEvent);
        }

        //// Find the '/FUBAR' in http://host.example/whatever/whatever/fubar/.
        //// No regex because of speed.
        private int GetIndexOfTaintedPath(string requestPath)
        {
            // A slash at index 0 or no slash at all means there is only a leading segment, so -1
            // is returned.
            var slashIndex = requestPath.LastIndexOf('/');

            if (slashIndex <= 0)
            {
                return -1;
            }

            // A trailing slash is skipped by searching again before it. So "/a/b/" and "/a/b" both
            // yield 3, while "/a/" finds its earlier slash at 0 and yields -1.
            if (slashIndex == requestPath.Length - 1)
            {
                slashIndex = requestPath.LastIndexOf('/', slashIndex - 1);

                if (slashIndex <= 0)
                {
                    return -1;
                }
            }

            if (requestPath.Length - slashIndex > 0)
            {
                return slashIndex + 1;
            }

            return -1;
        }

        private bool DoesPathEndInExtension(string requestPath)
        {
            // Path.GetExtension on .NET Framework throws ArgumentException for invalid path
            // characters. Such paths return false first and so are still tracked.
            var indexOfFirstInvalidChar = requestPath.IndexOfAny(_invalidPathChars.Value);

            if (indexOfFirstInvalidChar != -1)
            {
                return false;
            }

            // For "/a/b.aspx" the extension is ".aspx", so this is true and Execute returns
            // without a source.
            return string.IsNullOrEmpty(Path.GetExtension(requestPath)) == false;
        }
    }
}
