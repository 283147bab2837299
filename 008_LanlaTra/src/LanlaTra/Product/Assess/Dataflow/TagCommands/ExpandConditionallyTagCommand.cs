using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Provides Expand tag command for dataflow tracking..
    /// </summary>
    public class ExpandConditionallyTagCommand : ITagCommand
    {
        private readonly DataPointer[] _sources;

        // This is the list of standard ports used by Uri Objects.
        private static readonly List<(string scheme, int port, int value)> StandardPorts = new List<(string scheme, int port, int value)>
        {
            ("http://", 80, 3),
            ("https://", 443, 4),
        };

        /// <summary>
        /// Creates a <see cref="ExpandConditionallyTagCommand"/> object
        /// </summary>
        /// <param name="sources">What sources to gather tags from</param>
        public ExpandConditionallyTagCommand(DataPointer[] sources)
        {
            _sources = sources;
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            TagRanges sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);
            // this methods requires source tags data to operate. If none, we bail.
            if (sourceTags == null || sourceTags.TagRangeList.Count <= 0)
            {
                return null;
            }

            // This tag command will only operate on a single string
            if (!(context.ReturnObject is string returnStr))
            {
                return null;
            }

            // if returned string is all one tag, be it zero or otherwise, we can treat it as any other expand.
            if (AllTagRangesMatch(sourceTags, -1, -1))
            {
                return ExpandTags(sourceTags, returnStr.Length);
            }

            // Rules are matched by substring of the rule id, so this branch applies only to
            // Uri.AbsoluteUri and Uri.ToString.
            if (context.RuleId.Contains("System.String System.Uri.get_AbsoluteUri()") ||
                context.RuleId.Contains("System.String System.Uri.ToString()"))
            {
                // Handle Uri standard ports for more accurate tags
                TagRanges uriTags = new TagRanges();
                for (int tagRangeCounter = 0; tagRangeCounter < sourceTags.TagRangeList.Count; ++tagRangeCounter)
                {
                    TagRange currentTag = sourceTags.TagRangeList[tagRangeCounter];
                    bool addedSpecificTag = false;
                    foreach ((string scheme, int port, int value) portTuple in StandardPorts)
                    {
                        if (returnStr.StartsWith(portTuple.scheme))
                        {
                            // Both searches start after the scheme, so the colon in "://" is not
                            // found. -1 means not found.
                            int startPortIndex = returnStr.IndexOf(":", portTuple.scheme.Length, StringComparison.Ordinal);
                            int startPathIndex = returnStr.IndexOf("/", portTuple.scheme.Length, StringComparison.Ordinal);

                            // Find out if this is just the scheme (including :) base URI and not a combination or path
                            bool missingPort = startPortIndex == -1 || startPortIndex > startPathIndex;

                            // This check is to make sure the string is a valid port (wouldn't exist for the base URI)
                            // before we attempt to attach the ":555" part of the URI to the tag
                            bool invalidPort = false;
                            if (startPortIndex != -1 && startPathIndex != -1 && startPathIndex > startPortIndex)
                            {
                                // The substring starts at the colon itself. If parsing fails,
                                // invalidPort stays false.
                                if (int.TryParse(returnStr.Substring(startPortIndex, startPathIndex - startPortIndex), out int parsedPort))
                                {
                                    invalidPort = parsedPort != portTuple.port;
                                }
                            }

                            if (missingPort || invalidPort)
                            {
                                // Only tags that CompareRange reports as above 0..startPathIndex
                                // are shifted left by the scheme's value. For example, value 3
                                // moves 20..25 to 17..22.
                                if (currentTag.CompareRange(0, startPathIndex) == TagRangeRelationship.RangeAbove)
                                {
                                    // the original tag overlapped the Uri Scheme so we'll append the tag
                                    uriTags.AddTagRange(currentTag.Start - portTuple.value, currentTag.Stop - portTuple.value, currentTag.Tag);
                                    addedSpecificTag = true;
                                }
                            }
                        }
                    }

                    // If we didn't add a very specific Uri-based tag, add the original tag back because it's not relevant elsewhere
                    // in the Uri that we just did not handle.
                    if (!addedSpecificTag)
                    {
                        uriTags.AddTagRange(currentTag.Start, currentTag.Stop, currentTag.Tag);
                    }
                }

                return uriTags;
            }

            // For PathAndQuery and Query, tags are cut from the string passed to the Uri
            // constructor, but only when that constructor produced the top event of this object's
            // trace.
            if (context.RuleId.Contains("System.String System.Uri.get_PathAndQuery()") ||
                context.RuleId.Contains("System.String System.Uri.get_Query()"))
            {
                AssessEvent assessEvent = tracking.GetTraceForThis()?.TopEvent;
                if (assessEvent?.Signature.StartsWith("void System.Uri..ctor(System.String") == true)
                {
                    SensorClrObject[] eventArgs = assessEvent.Args;
                    if (eventArgs?.Length > 0)
                    {
                        string incomingUri = assessEvent.Args[0]?.Value;
                        if (incomingUri != null)
                        {
                            // Just copy from the index of the start of the path and query through the end. in the original string argument
                            int indexOfPathStart = incomingUri.Length - returnStr.Length; // PathAndQuery extends to the end of the argument given to the .ctor
                            TagRanges uriTags = new TagRanges();
                            uriTags.Subset(sourceTags, indexOfPathStart, returnStr.Length);
                            return uriTags;
                        }
                    }
                }
            }

            // Any other case keeps the source tags at their positions unchanged.
            TagRanges outRanges = new TagRanges();
            for (int tagRangeCounter = 0; tagRangeCounter < sourceTags.TagRangeList.Count; ++tagRangeCounter)
            {
                TagRange currentTag = sourceTags.TagRangeList[tagRangeCounter];
                outRanges.AddTagRange(currentTag.Start, currentTag.Stop, currentTag.Tag);
            }

            return outRanges;
        }

        /// <summary>
        /// Every source tag is widened to cover the whole result, 0..length-1. Each source tag adds
        /// its own range, even when tags repeat.
        /// </summary>
        private TagRanges ExpandTags(TagRanges sourceTags, int length)
        {
            TagRanges outRanges = new TagRanges();
            for (int tagRangeCounter = 0; tagRangeCounter < sourceTags.TagRangeList.Count; ++tagRangeCounter)
            {
                TagRange currentTag = sourceTags.TagRangeList[tagRangeCounter];
                outRanges.AddTagRange(0, length - 1, currentTag.Tag);
            }
            return outRanges;
        }

        /// <summary>
        /// True when every tag spans exactly expectedStart..expectedStop. An empty list yields
        /// true.
        /// </summary>
        private bool AllTagRangesMatch(TagRanges tagRanges, int expectedStart, int expectedStop)
        {
            bool retval = true;
            for (int tagRangeCounter = 0; tagRangeCounter < tagRanges.TagRangeList.Count; ++tagRangeCounter)
            {
                TagRange currentTag = tagRanges.TagRangeList[tagRangeCounter];
                if (currentTag.Start == expectedStart && currentTag.Stop == expectedStop)
                    continue;

                retval = false;
                break;
            }

            return retval;
        }
    }
}
