/*
 * Decides whether a request is analysed by counting how often each request shape recurs within a
 * time window. A request's method, path, query and a content-length bucket are hashed into a key,
 * and the shared cache maps that key to a creation time and a count. Requests of a shape up to the
 * baseline are analysed, then only every Frequency-th one, and the count restarts once the window
 * has passed. Settings are read from configuration at construction and re-read when any of the
 * four sampling keys changes, until Dispose unsubscribes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Extensions;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog;

namespace LanlaTra.Model.Sampling
{
    public class RequestSampleEntry
    {
        public RequestSampleEntry(DateTime createdDate)
        {
            Created = createdDate;
            // A new entry counts the request that created it, so the nth request of a shape within
            // one window sees a count of n.
            CurrentCount = 1;
        }

        public DateTime Created { get; set; }
        public int CurrentCount { get; set; }
    }

    public class RequestSampling : IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RequestSampling));

        private readonly IConfiguration _config;
        private readonly IRequestSamplingCache _cache;
        private readonly IClockWrap _clockWrap;

        public bool Enabled { get; private set; }
        public int Baseline { get; private set; } = 5;
        public int Frequency { get; private set; } = 5;
        private TimeSpan _window;
        private int _samplingWindow;
        public int Window
        {
            get { return _samplingWindow; }
            set
            {
                if (_samplingWindow != value)
                {
                    _samplingWindow = value;
                    // The stored value becomes the seconds component of the window span.
                    _window = new TimeSpan(0, 0, _samplingWindow);
                }
            }
        }
        
        [SetsRequiredMembers]
        public RequestSampling(IConfiguration config, IRequestSamplingCache cache, IClockWrap clockWrap)
        {
            _config = config;
            _cache = cache;
            _clockWrap = clockWrap;
            Configure(config);
            // The subscription keeps this instance reachable from the configuration until Dispose
            // removes it.
            config.ConfigChanged += OnConfigChanged;
        }
        
        private void OnConfigChanged(object? sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to other configuration keys leave the sampling settings as they are.
            if (e.ChangedValueKeys.Contains("assess.sampling.enable") ||
                e.ChangedValueKeys.Contains("assess.sampling.baseline") ||
                e.ChangedValueKeys.Contains("assess.sampling.request_frequency") ||
                e.ChangedValueKeys.Contains("assess.sampling.window_ms"))
            {
                Configure(_config);
            }
        }

        public void Configure(IConfiguration config)
        {
            Enabled = config.GetBoolValue("assess.sampling.enable");
            Baseline = config.GetIntValue("assess.sampling.baseline");
            Frequency = config.GetIntValue("assess.sampling.request_frequency");
            _samplingWindow = config.GetIntValue("assess.sampling.window_ms");
            // Writes the backing field directly, so the Window setter's change check is bypassed
            // and the span is rebuilt on every call.
            _window = new TimeSpan(0, 0, _samplingWindow);
        }

        private uint ComputeCRCHash(string method, string uri, string queryString, int contentLength)
        {
            StringBuilder combinedValue = new StringBuilder();
            combinedValue.Append(method);
            combinedValue.Append(uri);
            string query = queryString;
            if (!string.IsNullOrEmpty(query))
            {
                combinedValue.Append(query);
            }

            // Content length is reduced to a bucket, so lengths 11 and 100 both append 20 and a
            // negative length falls into the 10 bucket; with no separators, "GET", "/a", no query
            // and length 50 give "GET/a20".
            if(contentLength == 0)
            {
                combinedValue.Append(0);
            }
            else if(contentLength <= 10)
            {
                combinedValue.Append(10);
            }
            else if (contentLength <= 100)
            {
                combinedValue.Append(20);
            }
            else if (contentLength <= 1000)
            {
                combinedValue.Append(30);
            }
            else if (contentLength <= 10000)
            {
                combinedValue.Append(40);
            }
            else if (contentLength <= 100000)
            {
                combinedValue.Append(50);
            }
            else
            {
                combinedValue.Append(100);
            }

            // The text is hashed as UTF-16 bytes with CRC-32, so two different shapes share one
            // entry if their checksums happen to collide.
            return Crc32.Compute(Encoding.Unicode.GetBytes(combinedValue.ToString()));
        }

        public bool ShouldRequestBeAnalyzed(string method, string uri, string queryString, int contentLength)
        {
            if(!Enabled)
            {
                return true;
            }

            // With Baseline or the window at zero or below, or Frequency at 1 or below, sampling
            // is skipped and every request is analysed.
            if (Baseline <= 0 || _window.TotalSeconds <= 0 || Frequency <= 1)
            {
                return true;
            }

            var hash = ComputeCRCHash(method, uri, queryString, contentLength);

            if (!_cache.TryGetValue(hash, out RequestSampleEntry entry))
            {
                // The first sighting stores an entry with count 1 and is analysed.
                _cache.GetOrAdd(hash, i => new RequestSampleEntry(_clockWrap.Now().DateTime));
                return true;
            }

            // The cap keeps the counter from overflowing into negative values for a very frequent
            // shape.
            if (entry.CurrentCount < int.MaxValue)
            {
                entry.CurrentCount++;
            }

            var now = _clockWrap.Now();
            // Once the window has elapsed since the entry's creation, the entry restarts at count
            // 1 with the current time and this request is analysed.
            if (now - entry.Created > _window)
            {
                _cache.AddOrUpdate(hash, new RequestSampleEntry(now.DateTime), (i, existingEntry) =>
                {
                    existingEntry.Created = now.DateTime;
                    existingEntry.CurrentCount = 1;
                    return entry;
                });

                return true;
            }

            // With Baseline 5 and Frequency 5, requests 1 to 5 in a window are analysed, 6 to 9
            // are skipped, then 10, 15, 20 and so on are analysed.
            if(entry.CurrentCount <= Baseline)
            {
                return true;
            }

            if (entry.CurrentCount % Frequency == 0)
            {
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            // Unsubscribing lets the configuration drop its reference to this instance.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
