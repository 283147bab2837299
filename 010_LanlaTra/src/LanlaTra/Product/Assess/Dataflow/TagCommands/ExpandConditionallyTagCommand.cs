/*
 * Derives the tags of a returned string from the tag ranges of its sources. When every source
 * range has start and stop of -1, each tag is stretched across the whole returned string.
 * Otherwise the method name in the rule id picks the handling. For a Uri's AbsoluteUri and
 * ToString, ranges are shifted left around a port. For PathAndQuery and Query of a Uri built from
 * a string, ranges are cut out of the original string's positions. In all other cases the ranges
 * are copied unchanged. Returns null when the sources have no tags or the return value is not a
 * string.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Expands the source tags over the returned string, or adjusts them for Uri string conversions.
    /// </summary>
    public class ExpandConditionallyTagCommand : ITagCommand
    {
        /// <summary>
        /// Each entry holds a scheme prefix, a port number compared with the port parsed from the
        /// string, and the amount subtracted from a range's start and stop when that range is
        /// shifted.
        /// </summary>
        private static readonly List<(string, int, int)> StandardPorts = new List<(string, int, int)>()
        {
            ("http://", 80, 3),
            ("https://", 443, 4)
        };

        // Data Members
        private readonly DataPointer[] _sources;

        /// <summary>
        /// Create a new ExpandConditionallyTagCommand.
        /// </summary>
        public ExpandConditionallyTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        /// <inheritdoc />
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // Tags are gathered from every configured source pointer through TagCommandUtil before
            // any branch is chosen.
            TagRanges sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            if (sourceTags == null || !sourceTags.HasTags())
            {
                return null;
            }

            if (!(context.ReturnObject is string returnedStr))
            {
                return null;
            }

            // When every range sits at -1..-1, it has no usable position, so each tag is spread
            // over the full returned string instead of being adjusted.
            if (AllTagRangesMatch(sourceTags, -1, -1))
            {
                return ExpandTags(sourceTags, returnedStr.Length);
            }
            
            // This should only be used for when the tags have not been properly parsed,
            // such as the results from uri.AbsoluteUri, or a uri initialized from a string.

            if (context.RuleId.Contains("System.String System.Uri.get_AbsoluteUri()") ||
                context.RuleId.Contains("System.String System.Uri.ToString()"))
            {
                var fixedTags = new TagRanges();
                for (int rangeIndex = 0; rangeIndex < sourceTags.TagRangeList.Count; rangeIndex++)
                {
                    TagRange eventRange = sourceTags.TagRangeList[rangeIndex];
                    bool replaced = false;

                    foreach ((string codePort, int fixPort, int fixOff) in StandardPorts)
                    {
                        if (!returnedStr.StartsWith(codePort))
                        {
                            continue;
                        }

                        //actual port in str:
                        int actualPortStartIndex = returnedStr.IndexOf(":", codePort.Length, StringComparison.Ordinal);
                        // Both searches start after the scheme, so they find the first ':' and the
                        // first '/' that follow it.
                        int actualPortEndIndex   = returnedStr.IndexOf("/", codePort.Length, StringComparison.Ordinal);

                        bool portMissing = actualPortStartIndex == -1 ||
                                           actualPortEndIndex   == -1 ||
                                           actualPortEndIndex   < actualPortStartIndex;
                        // Otherwise the text from the colon up to the slash must parse as an
                        // integer that differs from this scheme's port number.
                        bool otherPort = actualPortStartIndex != -1 &&
                                         actualPortEndIndex   != -1 &&
                                         actualPortEndIndex   > actualPortStartIndex &&
                                         int.TryParse(returnedStr.Substring(actualPortStartIndex, actualPortEndIndex - actualPortStartIndex), out int actPort) &&
                                         actPort != fixPort;

                        if (!(portMissing | otherPort))
                        {
                            continue;
                        }

                        // Only ranges that CompareRange reports as RangeAbove the span from 0 to
                        // the slash are shifted; other ranges fall through to the unchanged copy
                        // below.
                        if (eventRange.CompareRange(0, actualPortEndIndex) != TagRangeRelationship.RangeAbove)
                        {
                            continue;
                        }
                        // Example: with the http entry, a range 20..25 becomes 17..22; the tag
                        // itself is kept.
                        fixedTags.AddTagRange(eventRange.Start - fixOff, eventRange.Stop - fixOff, eventRange.Tag);
                        replaced = true;
                    }

                    if (!replaced)
                    {
                        fixedTags.AddTagRange(eventRange.Start, eventRange.Stop, eventRange.Tag);
                    }
                }
                return fixedTags;
            }
            if(context.RuleId.Contains("System.String System.Uri.get_PathAndQuery()") || context.RuleId.Contains("System.String System.Uri.get_Query()"))
            {
                // Note: at this point we could add support for parsing and replacing tags, but not sure we want to have that much to maintain.
                AssessTrace uriTrace = tracking.GetTraceForThis();
                AssessEvent uriEvent = uriTrace?.TopEvent;
                // The offset is recovered only when the Uri's top trace event is a constructor
                // taking a string, whose first recorded argument holds the original text.
                if(uriEvent != null && uriEvent.Signature.StartsWith("void System.Uri..ctor(System.String"))
                {
                    SensorClrObject[] initArgs = uriEvent.Args;
                    if (initArgs != null && initArgs.Length > 0)
                    {
                        string origUriStr = initArgs[0]?.Value;
                        if(origUriStr != null)
                        {
                            // This is the index where the path and query values exist.
                            int startIndexInOrigStr = origUriStr.Length - returnedStr.Length;
                            var finalTags = new TagRanges();
                            finalTags.Subset(sourceTags, startIndexInOrigStr, returnedStr.Length);
                            return finalTags;
                        }
                    }
                }
            }
            // This is the fallback for any other rule, and for the Uri members when no adjustment
            // applies; the ranges are copied into a new TagRanges unchanged.
            var expandedTags = new TagRanges();
            for (int rangeIndex = 0; rangeIndex < sourceTags.TagRangeList.Count; rangeIndex++)
            {
                TagRange eventRange = sourceTags.TagRangeList[rangeIndex];
                expandedTags.AddTagRange(eventRange.Start, eventRange.Stop, eventRange.Tag);
            }
            return expandedTags;
        }

        private TagRanges ExpandTags(TagRanges sourceTags, int length)
        {
            var expandedTags = new TagRanges();

            // The stop is the last index, so a 10-character string yields 0..9 for each tag and an
            // empty string yields 0..-1.
            int end = length - 1;
            for (int i = 0; i < sourceTags.TagRangeList.Count; i++)
            {
                TagRange tagRange = sourceTags.TagRangeList[i];
                expandedTags.AddTagRange(0, end, tagRange.Tag);
            }
            
            return expandedTags;
        }

        private bool AllTagRangesMatch(TagRanges tagRanges, int expectedStart, int expectedStop)
        {
            var allMatch = true;
            // An empty range list counts as a match, but Execute calls this only after checking
            // HasTags.
            for (int rangesIndex = 0; rangesIndex < tagRanges.TagRangeList.Count; rangesIndex++)
            {
                TagRange tagRange = tagRanges.TagRangeList[rangesIndex];
                if (tagRange.Start != expectedStart || tagRange.Stop != expectedStop)
                {
                    allMatch = false;
                    break;
                }
            }

            return allMatch;
        }
    }
}
