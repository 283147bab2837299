/*
 * Keeps the tags of a string or array argument that fall inside a range given by a second
 * argument. Execute takes the trace of parameter 0, measures the data, wraps parameter 1 in a
 * RangeAccessor and asks it for a start and length against that data length. The matching part of
 * the top event's tags is copied into a new TagRanges. A missing trace, empty data, unbound
 * accessor, out of range bounds or empty range each give null.
 */
using System;
using System.Text;
using LanlaTra.Assess.DataFlow.Actions;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Reflection;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands;

public class RangeSubsetTagCommand : ITagCommand
{
    private readonly IObjectAccessorFactory _rangeAccessorFactory = new ObjectAccessorFactory();

    public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
    {
        var trace = tracking.GetTraceForParameter(0);

        if (trace == null)
            return null;

        var dataLength = GetDataLength(context.ParamArray[0]);
        if (dataLength <= 0)
            return null;

        var accessor = _rangeAccessorFactory.Create<RangeAccessor>(context.ParamArray[1]);
        if (accessor == null || !accessor.IsFullyBound) // can't map accessors unless all fields are assigned
            return null;

        (int Start, int Length) offetAndLength;
        // The accessor call goes through reflection, so a range that does not fit the data
        // surfaces as a TargetInvocationException wrapping ArgumentOutOfRangeException; that case
        // returns null and any other exception is rethrown.
        try
        {
            offetAndLength = accessor.GetOffsetAndLength(dataLength);
        }
        catch (System.Reflection.TargetInvocationException tie)
        {
            if (tie?.InnerException is ArgumentOutOfRangeException)
            {
                return null;
            }
            else
            {
                throw;
            }
        }

        if (offetAndLength.Length == 0)
            return null;

        var subsetTags = new TagRanges();
        subsetTags.Subset(trace.TopEvent.TagRanges, offetAndLength.Start, offetAndLength.Length);

        return subsetTags;
    }

    /// <summary>
    /// Byte data counts UTF-8 decoded characters rather than bytes, and segments count only the
    /// Offset to Offset + Count window of their array.
    /// </summary>
    private static int GetDataLength(object param)
    {
        switch (param)
        {
            case string s:
                return s.Length;
            case char[] ca:
                return ca.Length;
            case byte[] ba:
                return Encoding.UTF8.GetString(ba).Length;
            case ArraySegment<char> acs:
                return acs.Count;
            case ArraySegment<byte> abs:
                return Encoding.UTF8.GetString(abs.Array!, abs.Offset, abs.Count).Length;
        }

        return 0;
    }
}
