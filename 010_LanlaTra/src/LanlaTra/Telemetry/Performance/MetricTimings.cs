/*
 * Records durations into a histogram of TimeSpan upper-bound buckets and reports per-bucket hits
 * along with count, zero count, mean and max in milliseconds, resetting them on each collection.
 * Buckets are added with AddBucket, then AddFinalBucket sorts them, allocates one counter per
 * bucket and seals the instance, and only after that do AddValue and CollectMetrics work. The
 * microsecond, millisecond and second helpers convert to ticks and pass the result to AddValue.
 * Counters are updated with Interlocked, and CollectMetrics swaps them back to zero. TimeSpanEx
 * offers a microsecond factory for building bucket bounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;

namespace LanlaTra.Telemetry.Performance
{
    public class MetricTimings
    {
        [MemberNotNullWhen(true, nameof(_values))]
        private bool IsSealed { get; set; }

        private readonly string _prefix;

        /// <summary>
        /// Exclusive upper bounds, sorted ascending on AddFinalBucket; index i matches slot i of
        /// _values.
        /// </summary>
        private readonly List<TimeSpan> _buckets = new List<TimeSpan>();

        private int[] _values;
        private int _count;
        private int _zeros;
        /// <summary>
        /// _total and _max hold whole milliseconds, truncated from each recorded value.
        /// </summary>
        private long _total;
        private long _max;
        
        public int Count => _count;

        public MetricTimings(string prefix) => _prefix = prefix;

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
            // Sorting lets buckets be added in any order.
            Sort();
            IsSealed = true;
            return this;

            void Sort()
            {
                _buckets.Sort();
                _values = new int[_buckets.Count];
            }
        }

        /// <summary>
        /// A tick is 100 ns, so 2.5 µs becomes 25 ticks. The cast truncates, so 0.05 µs becomes 0
        /// ticks and is counted as a zero.
        /// </summary>
        public void AddValueMicroseconds(double microseconds) => AddValue(TimeSpan.FromTicks((long)(microseconds * 10)));

        /// <summary>
        /// There are 10,000 ticks per millisecond, so 1.5 ms becomes 15,000 ticks.
        /// </summary>
        public void AddValueMilliseconds(double milliseconds) => AddValue(TimeSpan.FromTicks((long)(milliseconds * 10 * 1000)));

        /// <summary>
        /// There are 10,000,000 ticks per second.
        /// </summary>
        public void AddValueSeconds(double seconds) => AddValue(TimeSpan.FromTicks((long)(seconds * 10 * 1000 * 1000)));
        
        public void AddValue(TimeSpan value)
        {
            if (!IsSealed)
            {
                throw new InvalidOperationException("MetricTimings are not sealed, AddFinalBucket must be called before AddValue can be used");
            }

            // A zero is tallied here and still counted in its bucket below.
            if (value == TimeSpan.Zero)
            {
                Interlocked.Increment(ref _zeros);
            }

            var index = 0;
            var enumerator = _buckets.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var upper = enumerator.Current;
                // The first bound strictly greater than the value wins. With bounds of 1 ms and 10
                // ms, exactly 1 ms lands in the 10 ms bucket.
                if (value < upper)
                {
                    Interlocked.Increment(ref _values[index]);
                    Interlocked.Increment(ref _count);
                    // Truncation means a 2.7 ms value adds 2 and a sub-millisecond value adds 0,
                    // so mean and max are in whole-millisecond units.
                    Interlocked.Add(ref _total, (long)value.TotalMilliseconds);
                    if (value.TotalMilliseconds > _max)
                    {
                        _max = (long)value.TotalMilliseconds;
                    }
                    return;
                }

                index++;
            }

            // Reached when no bound exceeds the value. A final bucket of TimeSpan.MaxValue accepts
            // everything except TimeSpan.MaxValue.
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        public IReadOnlyDictionary<string, decimal> CollectMetrics()
        {
            if (!IsSealed)
            {
                throw new InvalidOperationException("MetricTimings are not sealed, AddFinalBucket must be called before CollectMetrics can be used");
            }

            var metrics = new Dictionary<string, decimal>();
            CollectBuckets();
            return metrics;

            void CollectBuckets()
            {
                for (var index = 0; index < _buckets.Count; index++)
                {
                    var value = _values[index];
                    metrics.Add($"{_prefix}.{TimeSpanHumanReadable(_buckets[index])}", value);
                }
                // Zeroing makes each collection cover only the values added since the previous
                // one.
                Array.Clear(_values, 0, _values.Length);

                var count = Interlocked.Exchange(ref _count, 0);
                var zeros = Interlocked.Exchange(ref _zeros, 0);
                var total = Interlocked.Exchange(ref _total, 0);
                var max= Interlocked.Exchange(ref _max, 0);
                
                metrics.Add($"{_prefix}.count", count);
                metrics.Add($"{_prefix}.zeros", zeros);
                // The mean is in milliseconds with three decimals: a total of 5 over a count of 2
                // gives 2.5. It reports 0 when empty.
                metrics.Add($"{_prefix}.mean", count > 0 ? Math.Round((decimal)total / count, 3) : 0);
                metrics.Add($"{_prefix}.max", max);
            }
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(FormatItem(0));
            for (var location = 1; location < _buckets.Count; location++)
            {
                builder.Append(", ").Append(FormatItem(location));
            }
            builder.Append($", {{ {_prefix}.count: {_count} }}");
            builder.Append($", {{ {_prefix}.zeros: {_zeros} }}");
            builder.Append($", {{ {_prefix}.mean: {(_count is int count and >0 ? Math.Round((decimal)_total / count, 3) : 0)} }}");
            builder.Append($", {{ {_prefix}.max: {_max} }}");
            return builder.ToString();

            // Before sealing, _values is null, so the bucket's count prints as empty.
            string FormatItem(int location) => $"{{ {_prefix}.{TimeSpanHumanReadable(_buckets[location])}: {_values?[location]} }}";
        }

        /// <summary>
        /// TimeSpan.MaxValue becomes "longer". Below 1 ms the label is whole microseconds, such as
        /// "500us". Below 1 s it is milliseconds with fractions kept, such as "1.5ms". Below 1
        /// minute it uses seconds, and below 1 hour it uses minutes, such as "5m". Any other bound
        /// of an hour or more throws.
        /// </summary>
        private static string TimeSpanHumanReadable(TimeSpan value) =>
            value switch
            {
                _ when value == TimeSpan.MaxValue => "longer",
                _ when value.TotalMilliseconds < 1.0 => FormattableString.Invariant($"{value.Ticks / 10}us"),
                _ when value.TotalSeconds < 1.0 => FormattableString.Invariant($"{value.TotalMilliseconds}ms"),
                _ when value.TotalMinutes < 1.0 => FormattableString.Invariant($"{value.TotalSeconds}s"),
                _ when value.TotalHours < 1.0 => FormattableString.Invariant($"{value.TotalMinutes}m"),
                _ => throw new ArgumentOutOfRangeException(nameof(value)),
            };
    }

    public static class TimeSpanEx
    {
        /// <summary>
        /// Widening to long before multiplying keeps large int inputs from overflowing; 3 µs
        /// becomes 30 ticks.
        /// </summary>
        public static TimeSpan FromMicroseconds(int microseconds) => TimeSpan.FromTicks((long)microseconds * 10);
    }
}
