/*
 * Keeps the tags of a string or array argument from its start up to and including one indexed
 * position. Execute takes the trace of parameter 0, wraps parameter 1 in an IndexAccessor and
 * turns it into an offset against the data length. It then copies the tag subset from 0 to that
 * offset onto a new TagRanges. A missing trace, unbound accessor, empty data or out of range
 * offset gives null.
 */
using System;
using System.Text;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Actions;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Reflection;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands;

public class IndexTagCommand : ITagCommand
{
    private readonly IObjectAccessorFactory _accessorFactory = new ObjectAccessorFactory();

    public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
    {
        var trace = tracking.GetTraceForParameter(0);
        if (trace == null)
            return null;

        var accessor = _accessorFactory.Create<IndexAccessor>(context.ParamArray[1]);
        if (accessor == null || !accessor.IsFullyBound)
            return null;

        var dataLength = GetDataLength(context.ParamArray[0]);
        if (dataLength <= 0)
            return null;

        int endOffset;
        // GetOffset runs through reflection, so an ArgumentOutOfRangeException arrives wrapped in
        // TargetInvocationException; only that case is logged and turned into null, and any other
        // exception is rethrown.
        try
        {
            endOffset = accessor.GetOffset(dataLength);
        }
        catch (System.Reflection.TargetInvocationException tie)
        {
            if (tie?.InnerException is ArgumentOutOfRangeException argumentOutOfRangeException)
            {
                Logging.GlobalLogger.Debug($"{nameof(IndexTagCommand)}.{nameof(Execute)} - {nameof(ArgumentOutOfRangeException)}: {argumentOutOfRangeException}");
                return null;
            }
            else
            {
                throw;
            }
        }

        if (endOffset < 0 || endOffset >= dataLength)
            return null;

        var subsetTags = new TagRanges();
        // The subset length is endOffset + 1, so an offset of 6 keeps positions 0 through 6.
        subsetTags.Subset(trace.TopEvent.TagRanges, 0, endOffset + 1);

        return subsetTags;
    }

    private static int GetDataLength(object param)
    {
        switch (param)
        {
            case string s:
                return s.Length;
            case char[] ca:
                return ca.Length;
            case byte[] ba:
                // Byte data is measured as the character count of its UTF-8 decoding, not its byte
                // count; a three byte sequence for one character counts as 1.
                return Encoding.UTF8.GetString(ba).Length;
            case ArraySegment<char> acs:
                return acs.Count;
            case ArraySegment<byte> abs:
                return Encoding.UTF8.GetString(abs.Array!, abs.Offset, abs.Count).Length;
        }

        return 0;
    }
}
