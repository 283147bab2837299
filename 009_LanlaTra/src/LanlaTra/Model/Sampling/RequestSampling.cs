/*
 * Decides per request whether it should be analyzed, by counting requests that share a CRC32 key
 * built from the HTTP method, URI, query string and a payload-size bucket. Counts live in an
 * IRequestSamplingCache as RequestSampleEntry objects with a creation time, and an entry older
 * than the window is reset. Within a window the first Baseline requests for a key are analyzed,
 * after which only counts that are multiples of Frequency are. Settings come from the
 * assess.sampling.* keys and are reloaded whenever one changes; without a cache, sampling stays
 * off and every request is analyzed.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System;
using System.Text;

namespace LanlaTra.Model.Sampling
{
    // See SAMPLING.md for a detailed description of this algorithm.
    public class RequestSampling
    {
        private readonly IConfiguration config;
        private readonly IRequestSamplingCache samplingCache;
        private readonly IDateTime dateTimeProvider;

        public bool Enabled { get; private set; } = false;

        // How many requests with the same URI should be allowed through before sampling begins.
        public int Baseline { get; private set; } = DefaultBaseline;

        // How often to let a request with the same URI through when sampling is active.
        public int Frequency { get; private set; } = DefaultRequestFrequency;

        // How many milliseconds to wait before re-setting the count of requests seen with any given URI.
        public int Window
        {
            get{ return this.window;}
            set
            {
                // The TimeSpan copy is rebuilt only on a real change, keeping window and
                // timespanWindow in step.
                if (value != this.window)
                {
                    window = value;
                    timespanWindow = TimeSpan.FromMilliseconds(window);
                }
            }
        }
        private int window;
        private TimeSpan timespanWindow;

        private const int DefaultBaseline = 5;
        private const int DefaultRequestFrequency = 5;

        public RequestSampling(IConfiguration config, IRequestSamplingCache cache, IDateTime dateTimeProvider)
        {
            samplingCache = cache;
            this.dateTimeProvider = dateTimeProvider;
            this.config = config;
            if (samplingCache == null)
            {
                Enabled = false;
                Logging.LogError("RequestSampling initialized with NULL IRequestSamplingCache. Sampling will be disabled and all relevant requests will be analyzed.");
            }
            else
            {
                Configure(config);
                config.ConfigChanged += Configuration_ConfigChanged;
            }
        }

        private void Configuration_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.sampling.enable") ||
                e.ChangedValueKeys.Contains("assess.sampling.baseline") ||
                e.ChangedValueKeys.Contains("assess.sampling.request_frequency") ||
                e.ChangedValueKeys.Contains("assess.sampling.window_ms"))
            {
                Configure(config);
            }
        }

        public void Configure(IConfiguration config)
        {
            Enabled = config.GetBoolValue("assess.sampling.enable");
            Baseline = config.GetIntValue("assess.sampling.baseline");
            Frequency = config.GetIntValue("assess.sampling.request_frequency");
            // Assigns the backing field directly, so timespanWindow is set on the next line rather
            // than through the Window setter.
            window = config.GetIntValue("assess.sampling.window_ms");
            timespanWindow = TimeSpan.FromMilliseconds(window);
        }

        // Using crc32(categories + URI) as a key because it's smaller and faster than trying to hash together a combination of other properties
        private uint ComputeSamplingKey(string httpMethod, string requestUri, string queryString, int payloadSize)
        {
            var categories = new StringBuilder();
            _ = categories.Append(httpMethod);
            _ = categories.Append(requestUri);
            if (!string.IsNullOrEmpty(queryString)) { categories.Append(queryString); }
            // The payload size is reduced to a bucket so similar requests share a key; e.g. a
            // 500-byte body falls in the up-to-1000 bucket and appends 30, as does any size from
            // 101 to 1000.
            if (payloadSize == 0)
            {
                categories.Append(0);
            }
            else if (payloadSize <= 10)
            {
                categories.Append(10);
            }
            else if (payloadSize <= 100)
            {
                categories.Append(20);
            }
            else if (payloadSize <= 1000)
            {
                categories.Append(30);
            }
            else if (payloadSize <= 10000)
            {
                categories.Append(40);
            }
            else if (payloadSize <= 100000)
            {
                categories.Append(50);
            }
            else
            { 
                categories.Append(100);
            }

            // The CRC32 is computed over the UTF-16 bytes of the concatenated text.
            return Crc32.Compute(Encoding.Unicode.GetBytes(categories.ToString()));
        }

        public bool ShouldRequestBeAnalyzed(string method, string uri, string queryString, int contentLength)
        {
            if (!Enabled)
            {
                return true;
            }

            // A non-positive baseline or window, or a frequency of 1 or less, makes sampling
            // meaningless, so every request is analyzed.
            if (Baseline <= 0 || timespanWindow.TotalSeconds <= 0 || Frequency <= 1)
            {
                return true;
            }

            uint hash = ComputeSamplingKey(method, uri, queryString, contentLength);

            if (!samplingCache.TryGetValue(hash, out var entry))
            {
                // The first request for a key only creates its entry and is always analyzed.
                _ = samplingCache.GetOrAdd(hash, _ => new RequestSampleEntry(dateTimeProvider.Now));
                return true;
            }

            // The count stops at int.MaxValue instead of wrapping to a negative number.
            if (entry.CurrentCount < int.MaxValue)
            {
                entry.CurrentCount++;
            }

            var now = dateTimeProvider.Now;
            // Once the entry is older than the window, its time and count restart at now and 1,
            // and this request is analyzed.
            if (now - entry.Created > timespanWindow)
            {
                _ = samplingCache.AddOrUpdate(hash, new RequestSampleEntry(now), (_, current) =>
                {
                    current.Created = now;
                    current.CurrentCount = 1;

                    return entry;
                });

                return true;
            }

            // See SAMPLING.md for more info on how this works.
            if (entry.CurrentCount <= Baseline)
            {
                return true;
            }

            // Only every Frequency-th request past the baseline is analyzed; all others are
            // skipped.
            return entry.CurrentCount % Frequency == 0;
        }
    }
}
