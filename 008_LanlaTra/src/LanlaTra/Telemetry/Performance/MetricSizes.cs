/*
 * Counts integer sizes into a histogram whose buckets are set by exclusive upper bounds, for
 * periodic reporting. AddBucket may be called any number of times, then AddFinalBucket once, which
 * sorts the bounds, allocates one counter per bound and seals the instance. AddValue and
 * CollectMetrics throw until the instance is sealed. CollectMetrics returns one entry per bucket
 * plus count, zeros, mean and max, then resets the tallies so that each call covers only the
 * values since the last one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace LanlaTra.Telemetry.Performance
{
    public class MetricSizes
    {
        /// <summary>
        /// Exclusive upper bounds, in call order until AddFinalBucket sorts them; after sealing,
        /// index i here matches slot i of _values.
        /// </summary>
        private readonly List<int> _buckets = new List<int>();
        private readonly string _prefix;

        /// <summary>
        /// Set only by AddFinalBucket; once true, _values exists and no further bounds can be
        /// added, which keeps both lists the same length.
        /// </summary>
        [MemberNotNullWhen(true, nameof(_values))]
        private bool IsSealed { get; set; }

        /// <summary>
        /// Per-period tallies cleared by CollectMetrics: counts per bucket, accepted values, inputs
        /// equal to 0, the sum of accepted sizes for the mean, and the largest accepted size.
        /// </summary>
        private int[]? _values;
        private int _count;
        private int _zeros;
        private long _total;
        private long _max;

        public MetricSizes(string prefix)
        {
            _prefix = prefix;
        }

        public MetricSizes AddBucket(int size)
        {
            if (IsSealed)
            {
                throw new InvalidOperationException("MetricSizes are sealed, no new buckets can be added");
            }

            _buckets.Add(size);
            return this;
        }

        public MetricSizes AddFinalBucket(int size)
        {
            if (IsSealed)
            {
                throw new InvalidOperationException("MetricSizes are sealed, AddFinalBucket cannot be called twice");
            }

            _buckets.Add(size);
            // Sorting ascending makes the first bound that AddValue finds above a value the
            // tightest one.
            _buckets.Sort();
            _values = new int[_buckets.Count];
            IsSealed = true;
            return this;
        }

        public void AddValue(int size)
        {
            if (!IsSealed)
            {
                throw new InvalidOperationException(
                    "MetricSizes are not sealed, AddFinalBucket must be called before AddValue can be used");
            }

            // A zero is tallied here and still falls through to be counted in a bucket below.
            if (size == 0)
            {
                Interlocked.Increment(ref _zeros);
            }

            // Takes the first bound strictly greater than the value; with bounds 1024, 4096 and
            // int.MaxValue, 1023 lands in the first and 1024 in the second. A value not below the
            // largest bound is counted nowhere and throws.
            for (var loop = 0; loop < _buckets.Count; ++loop)
            {
                var bucket = _buckets[loop];
                if (size < bucket)
                {
                    Interlocked.Increment(ref _values[loop]);
                    Interlocked.Increment(ref _count);
                    Interlocked.Add(ref _total, size);

                    if (size > _max)
                    {
                        _max = size;
                    }

                    return;
                }
            }

            throw new ArgumentOutOfRangeException(nameof(size));
        }

        /// <summary>
        /// Builds the key suffix from a bound: under 1024 as is, then whole k or M truncated (1536
        /// gives "1k"), int.MaxValue as "bigger"; any other bound from 1024*1024*1024 up throws.
        /// Two bounds with the same label make Dictionary.Add in CollectMetrics throw.
        /// </summary>
        private static string BucketSizeHumanReadable(int size)
            => size switch
            {
                < 1024 => FormattableString.Invariant($"{size}"),
                < 1024 * 1024 => FormattableString.Invariant($"{size / 1024}k"),
                < 1024 * 1024 * 1024 => FormattableString.Invariant($"{size / 1024 / 1024}M"),
                int.MaxValue => $"bigger",
                _ => throw new ArgumentOutOfRangeException(nameof(size))
            };

        public IReadOnlyDictionary<string, decimal> CollectMetrics()
        {
            if (!IsSealed)
            {
                throw new InvalidOperationException(
                    "MetricSizes are not sealed, AddFinalBucket must be called before CollectMetrics can be used");
            }

            var collected = new Dictionary<string, decimal>();
            for (var loop = 0; loop < _buckets.Count; ++loop)
            {
                collected.Add($"{_prefix}.{BucketSizeHumanReadable(_buckets[loop])}", _values[loop]);
            }

            // Clear the counts as part of the Collect so that the values
            // represent a trailing per-collect period, and not a total.
            // This also needs to be synchronised...
            Array.Clear(_values, 0, _values.Length);

            // Each scalar is swapped to zero as it is read so the next period starts empty; the
            // mean is total over count to three decimals (sizes 10 and 15 give 12.5) and 0 when
            // nothing was counted.
            var count = Interlocked.Exchange(ref _count, 0);
            var zeros = Interlocked.Exchange(ref _zeros, 0);
            var total = Interlocked.Exchange(ref _total, 0);
            var max = Interlocked.Exchange(ref _max, 0);
            collected.Add($"{_prefix}.count", count);
            collected.Add($"{_prefix}.zeros", zeros);
            collected.Add($"{_prefix}.mean", count > 0 ? Math.Round((decimal)total / count, 3) : decimal.Zero);
            collected.Add($"{_prefix}.max", max);
            return collected;
        }

        /// <summary>
        /// Values accepted since the last CollectMetrics.
        /// </summary>
        public int Count => _count;

        /// <summary>
        /// Emits the same keys as CollectMetrics without resetting anything; before sealing, the
        /// bucket counts print empty.
        /// </summary>
        public override string ToString()
        {
            string FormatItem(int location) =>
                $"{{ {_prefix}.{BucketSizeHumanReadable(_buckets[location])}: {_values?[location]} }}";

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
