/*
 * Counts integer sizes into a histogram of upper-bound buckets and reports per-bucket hits along
 * with count, zero count, mean and max, resetting them each time they are collected. Buckets are
 * registered with AddBucket, then AddFinalBucket sorts them, allocates one counter per bucket and
 * seals the instance. After sealing, no more buckets can be added, and AddValue and CollectMetrics
 * throw until sealing has happened. AddValue updates the shared counters with Interlocked, and
 * CollectMetrics reads and zeroes them, labelling each bucket from the prefix and its bound.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;

namespace LanlaTra.Telemetry.Performance
{
    public class MetricSizes
    {
        /// <summary>
        /// Tells the compiler that _values is non-null whenever this is true; AddFinalBucket
        /// allocates _values before setting it.
        /// </summary>
        [MemberNotNullWhen(true, nameof(_values))]
        private bool IsSealed { get; set; }

        private readonly string _prefix;

        /// <summary>
        /// Exclusive upper bounds. Once sealed they are sorted ascending, and index i here matches
        /// slot i of _values.
        /// </summary>
        private readonly List<int> _buckets = new List<int>();

        /// <summary>
        /// Per-bucket hit counts, sized to the bucket count when AddFinalBucket runs.
        /// </summary>
        private int[] _values;
        /// <summary>
        /// Running totals since the last CollectMetrics, which reads and zeroes them.
        /// </summary>
        private int _count;
        private int _zeros;
        private long _total;
        private long _max;

        public int Count => _count;

        public MetricSizes(string prefix) => _prefix = prefix;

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
            // Sorting means the final bucket need not be the largest and insertion order does not
            // matter.
            Sort();
            IsSealed = true;
            return this;

            void Sort()
            {
                _buckets.Sort();
                _values = new int[_buckets.Count];
            }
        }

        public void AddValue(int size)
        {
            if (!IsSealed)
            {
                throw new InvalidOperationException("MetricSizes are not sealed, AddFinalBucket must be called before AddValue can be used");
            }

            // A zero is tallied here and still counted in its bucket below.
            if (size == 0)
            {
                Interlocked.Increment(ref _zeros);
            }

            // Because bounds are ascending, the first bound strictly above size wins. With bounds
            // 1024 and 4096, 1023 goes to index 0 and 1024 to index 1.
            var index = 0;
            var enumerator = _buckets.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var upper = enumerator.Current;
                if (size < upper)
                {
                    Interlocked.Increment(ref _values[index]);
                    Interlocked.Increment(ref _count);
                    Interlocked.Add(ref _total, size);
                    if (size > _max)
                    {
                        _max = size;
                    }
                    return;
                }

                index++;
            }

            // Reached when no bound exceeds size. A final bucket of int.MaxValue accepts every
            // value except int.MaxValue itself.
            throw new ArgumentOutOfRangeException(nameof(size));
        }

        public IReadOnlyDictionary<string,decimal> CollectMetrics()
        {
            if (!IsSealed)
            {
                throw new InvalidOperationException("MetricSizes are not sealed, AddFinalBucket must be called before CollectMetrics can be used");
            }

            var metrics = new Dictionary<string,decimal>();
            CollectBuckets();
            return metrics;

            void CollectBuckets()
            {
                for (var index = 0; index < _buckets.Count; index++)
                {
                    var value = _values[index];
                    metrics.Add($"{_prefix}.{BucketSizeHumanReadable(_buckets[index])}", value);
                }
                // Zeroing after reading makes each call report only the values added since the
                // previous call.
                Array.Clear(_values, 0, _values.Length);

                var count = Interlocked.Exchange(ref _count, 0);
                var zeros = Interlocked.Exchange(ref _zeros, 0);
                var total = Interlocked.Exchange(ref _total, 0);
                var max = Interlocked.Exchange(ref _max, 0);

                metrics.Add($"{_prefix}.count", count);
                metrics.Add($"{_prefix}.zeros", zeros);
                // With total 10 and count 3, this gives 3.333. It reports 0 when nothing was
                // recorded, to avoid dividing by zero.
                metrics.Add($"{_prefix}.mean", count > 0 ? Math.Round((decimal)total / count, 3) : 0);
                metrics.Add($"{_prefix}.max", max);
            }
        }

        /// <summary>
        /// Reads the same totals as CollectMetrics but leaves them in place.
        /// </summary>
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
            string FormatItem(int location) => $"{{ {_prefix}.{BucketSizeHumanReadable(_buckets[location])}: {_values?[location]} }}";
        }

        /// <summary>
        /// Integer division truncates, so 4096 becomes "4k" and 1536 becomes "1k". int.MaxValue
        /// becomes "bigger", and any other bound of 1024^3 or more throws.
        /// </summary>
        private static string BucketSizeHumanReadable(int size) =>
            size switch
            {
                < 1024 => FormattableString.Invariant($"{size}"),
                < 1024 * 1024 => FormattableString.Invariant($"{size / 1024}k"),
                < 1024 * 1024 * 1024 => FormattableString.Invariant($"{size / 1024 / 1024}M"),
                int.MaxValue => "bigger",
                _ => throw new ArgumentOutOfRangeException(nameof(size)),
            };
    }
}
