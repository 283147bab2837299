/*
 * Counts durations into a histogram whose buckets are set by exclusive TimeSpan upper bounds,
 * following the same build, seal, add and collect sequence as the size histogram. AddBucket calls
 * are followed by one AddFinalBucket, which sorts the bounds, allocates one counter per bound and
 * enables AddValue. The microsecond, millisecond and second overloads convert to ticks and funnel
 * into AddValue. Sums and maxima are kept in whole milliseconds, so CollectMetrics reports mean
 * and max in milliseconds before resetting every tally. TimeSpanEx supplies the microsecond tick
 * ratio used for input and for labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace LanlaTra.Telemetry.Performance
{
    /// <summary>
    /// TimeSpan ticks are 100 nanoseconds, so one microsecond is 10 ticks; microseconds times that
    /// constant gives the tick count.
    /// </summary>
    public static class TimeSpanEx
    {
        internal const long TicksPerMicrosecond = 10;

        /// <summary>
        /// The same as <see cref="TimeSpan.FromMicroseconds"/> which isn't available in .NetFramework.
        /// </summary>
        public static TimeSpan FromMicroseconds(int microseconds)
            => new TimeSpan(microseconds * TicksPerMicrosecond);
    }

    public class MetricTimings
    {
        /// <summary>
        /// Exclusive upper bounds, sorted when AddFinalBucket seals the instance; index i matches
        /// slot i of _values.
        /// </summary>
        private readonly List<TimeSpan> _buckets = new List<TimeSpan>();
        private readonly string _prefix;

        [MemberNotNullWhen(true, nameof(_values))]
        private bool IsSealed { get; set; }

        /// <summary>
        /// _total and _max hold whole milliseconds rather than ticks; all of these tallies are
        /// reset by CollectMetrics.
        /// </summary>
        private int[]? _values;
        private int _count;
        private int _zeros;
        private long _total;
        private long _max;

        public MetricTimings(string prefix)
        {
            _prefix = prefix;
        }

        public MetricTimings AddBucket(TimeSpan upper)
        {
            if (IsSealed)
            {
                throw new InvalidOperationException("MetricTimings are sealed, no new buckets can be added");
            }

            _buckets.Add(upper);
            return this;
        }

        public MetricTimings AddFinalBucket(TimeSpan upper)
        {
            if (IsSealed)
            {
                throw new InvalidOperationException("MetricTimings are sealed, AddFinalBucket cannot be called twice");
            }

            _buckets.Add(upper);
            // Sorting ascending lets AddValue pick the first, and therefore tightest, bound above
            // a value.
            _buckets.Sort();
            _values = new int[_buckets.Count];
            IsSealed = true;
            return this;
        }

        /// <summary>
        /// The cast truncates toward zero: 1.57 microseconds becomes 15 ticks. The millisecond and
        /// second overloads scale by TimeSpan's own tick constants the same way.
        /// </summary>
        public void AddValueMicroseconds(double microseconds)
            => AddValue(new TimeSpan((long)(microseconds * TimeSpanEx.TicksPerMicrosecond)));

        public void AddValueMilliseconds(double milliseconds)
            => AddValue(new TimeSpan((long)(milliseconds * TimeSpan.TicksPerMillisecond)));

        public void AddValueSeconds(double seconds)
            => AddValue(new TimeSpan((long)(seconds * TimeSpan.TicksPerSecond)));

        public void AddValue(TimeSpan value)
        {
            if (!IsSealed)
            {
                throw new InvalidOperationException(
                    "MetricTimings are not sealed, AddFinalBucket must be called before AddValue can be used");
            }

            // A zero duration is tallied here and still counted in a bucket by the scan below.
            if (value == TimeSpan.Zero)
            {
                Interlocked.Increment(ref _zeros);
            }

            // With bounds 1ms, 10ms and TimeSpan.MaxValue, exactly 1ms goes to the second bucket
            // because the test is strict; a value not below the largest bound throws without being
            // counted.
            for (var loop = 0; loop < _buckets.Count; ++loop)
            {
                var bucket = _buckets[loop];
                if (value < bucket)
                {
                    Interlocked.Increment(ref _values[loop]);
                    Interlocked.Increment(ref _count);
                    // Each value adds its truncated milliseconds, so 2.7ms adds 2 and anything
                    // under 1ms adds 0.
                    Interlocked.Add(ref _total, (long)value.TotalMilliseconds);

                    // The comparison uses fractional milliseconds, but the stored maximum is
                    // truncated, so 2.7ms records 2.
                    if (value.TotalMilliseconds > _max)
                    {
                        _max = (long)value.TotalMilliseconds;
                    }

                    return;
                }
            }

            throw new ArgumentOutOfRangeException(nameof(value));
        }

        /// <summary>
        /// Builds the key suffix from a bound: under 1ms as whole microseconds (500us), under 1s as
        /// milliseconds that may be fractional (1.5ms), then seconds and minutes, and
        /// TimeSpan.MaxValue as "longer"; any other bound of an hour or more throws.
        /// </summary>
        private static string TimeSpanHumanReadable(TimeSpan value)
            => value switch
            {
                _ when value.TotalMilliseconds < 1 =>
                    FormattableString.Invariant($"{value.Ticks / TimeSpanEx.TicksPerMicrosecond}us"),
                _ when value.TotalSeconds < 1 =>
                    FormattableString.Invariant($"{value.TotalMilliseconds}ms"),
                _ when value.TotalMinutes < 1 => FormattableString.Invariant($"{value.TotalSeconds}s"),
                _ when value.TotalHours < 1 => FormattableString.Invariant($"{value.TotalMinutes}m"),
                _ when value == TimeSpan.MaxValue => $"longer",
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            };

        public IReadOnlyDictionary<string, decimal> CollectMetrics()
        {
            if (!IsSealed)
            {
                throw new InvalidOperationException(
                    "MetricTimings are not sealed, AddFinalBucket must be called before CollectMetrics can be used");
            }

            var collected = new Dictionary<string, decimal>();
            for (var loop = 0; loop < _buckets.Count; ++loop)
            {
                collected.Add($"{_prefix}.{TimeSpanHumanReadable(_buckets[loop])}", _values[loop]);
            }

            // Clear the counts as part of the Collect so that the values
            // represent a trailing per-collect period, and not a total.
            // This also needs to be synchronised...
            Array.Clear(_values, 0, _values.Length);

            // Swapping each tally to zero as it is read starts the next period empty; the mean is
            // milliseconds over count to three decimals and 0 when nothing was counted.
            var count = Interlocked.Exchange(ref _count, 0);
            var zeros = Interlocked.Exchange(ref _zeros, 0);
            var milliseconds = Interlocked.Exchange(ref _total, 0);
            var max = Interlocked.Exchange(ref _max, 0);
            collected.Add($"{_prefix}.count", count);
            collected.Add($"{_prefix}.zeros", zeros);
            collected.Add($"{_prefix}.mean", count > 0 ? Math.Round((decimal)milliseconds / count, 3) : decimal.Zero);
            collected.Add($"{_prefix}.max", max);
            return collected;
        }

        /// <summary>
        /// Values accepted since the last CollectMetrics.
        /// </summary>
        public int Count => _count;

        /// <summary>
        /// Emits the same keys as CollectMetrics without resetting; before sealing, the bucket
        /// counts print empty.
        /// </summary>
        public override string ToString()
        {
            string FormatItem(int location) =>
                $"{{ {_prefix}.{TimeSpanHumanReadable(_buckets[location])}: {_values?[location]} }}";

            var builder = new StringBuilder();
            builder.Append(FormatItem(0));
            for (var loop = 1; loop < _buckets.Count; ++loop)
            {
                builder.Append($", {FormatItem(loop)}");
            }

            builder.Append($", {{ {_prefix}.count: {_count} }}");
            builder.Append($", {{ {_prefix}.zeros: {_zeros} }}");
            builder.Append($", {{ {_prefix}.mean: {(_count > 0 ? Math.Round((decimal)_total / _count, 3) : decimal.Zero)} }}");
            builder.Append($", {{ {_prefix}.max: {_max} }}");

            return builder.ToString();
        }
    }
}
