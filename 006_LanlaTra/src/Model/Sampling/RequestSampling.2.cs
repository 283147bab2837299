using DalteNo.CommonConfig;
using DalteNo.Wrappers;
using LanlaTra.Sensors;

namespace LanlaTra.Model.Sampling
{
    using System;
    using System.Linq;
    using System.Text;
    using DalteNo;
    using DalteNo.Utilities;

    public class RequestSampleEntry
    {
        public RequestSampleEntry(DateTime createdDate)
        {
            this.Created      = createdDate;
            // A new entry counts the request that created it.
            this.CurrentCount = 1;
        }
        public DateTime Created { get; set; }

        public int CurrentCount { get; set; }
    }

    public static class RequestSampling
    {
        private static int _elapsedSinceLastCleanup = 0;

        /// <summary>
        /// sample map - key is the hash for a request, RequestSampleEntry contains the count of actually addmited to the api
        /// requests for analysis. This is a constrained data structure that is periodically purged
        /// </summary>
        private static IConcurrentDictionary<uint, RequestSampleEntry> _sampleCache;

        /// <summary>
        /// provider of the current time
        /// </summary>
        private static DalteNo.Wrappers.IDateTime _dateTimeProvider;

        /// <summary>
        /// whether request sampling is enabled or not
        /// </summary>
        public static bool Enabled { get; private set; } = false;

        /// <summary>
        /// window in which the sampling occurs
        /// </summary>
        private static TimeSpan _window;

        /// <summary>
        /// sampling window
        /// </summary>
        private static int _samplingWindow;

        /// <summary>
        /// window to cleanup items from the cache
        /// </summary>
        private static TimeSpan _cleanupInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// window in which the sampling occurs
        /// </summary>
        public static int Window
        {
            get
            {
                return _samplingWindow;
            }

            set
            {
                if (value != _samplingWindow)
                {
                    _samplingWindow = value;
                    // The value is read as seconds by this TimeSpan constructor, so 10 gives a
                    // 10-second window.
                    _window         = new TimeSpan(0, 0, _samplingWindow);
                }
            }
        }

        /// <summary>
        /// The number of requests that make up the baseline - any request within this count will be reported
        /// </summary>
        public static int Baseline { get; private set; } = 5;

        /// <summary>
        /// Number of hits on the same key between reports
        /// </summary>
        public static int Frequency { get; private set; } = 5;

        /// <summary>
        /// number of items when we begin to subject the cache to a cleanup attempt
        /// </summary>
        private const int CLEANUP_THRESHOLD = 30000;

        /// <summary>
        /// Method to configure this sampling system
        /// </summary>
        /// <param name="config">Config for the sample system</param>
        public static void Initialize(Config config, IDataStructureFactory dataStructureFactory, DalteNo.Wrappers.IDateTime dateTimeProvider)
        {
            _sampleCache  = dataStructureFactory.BuildConcurrentDictionary<uint, RequestSampleEntry>();
            _dateTimeProvider = dateTimeProvider;
            Configure(config);
        }

        /// <summary>
        /// Method to configure this sampling system
        /// </summary>
        /// <param name="config">Config for the sample system</param>
        public static void Configure(Config config)
        {
            Enabled         = config.GetBoolValue("assess.sampling.enable");
            Baseline        = config.GetIntValue("assess.sampling.baseline");
            Frequency       = config.GetIntValue("assess.sampling.request_frequency");
            _samplingWindow = config.GetIntValue("assess.sampling.window_ms");
            // The "window_ms" value is taken as seconds here, like in the Window setter; a setting
            // of 5000 yields a window of 5000 seconds.
            _window         = new TimeSpan(0, 0, _samplingWindow);
        }

        /// <summary>
        /// Computes a CRC hash from the characteristics of the current request
        /// </summary>
        /// <param name="method">http method (GET, POST)</param>
        /// <param name="uri">the uri, e.g. /testlab/index.aspx</param>
        /// <param name="queryString">querystring, or null</param>
        /// <param name="contentLength">request body content length</param>
        /// <returns>the CRC hash for the signature</returns>
        private static uint ComputeCRCHash(string method, string uri, string queryString, int contentLength)
        {
            var sb = new StringBuilder();
            sb.Append(method);
            sb.Append(uri);

            var qs = queryString;
            if (!string.IsNullOrEmpty(qs))
            {
                sb.Append(qs);
            }

            // group the content length into buckets, so similar request bodies share a key
            if (contentLength == 0)
            {
                // Bucket tags stand for length ranges, e.g. lengths 11 and 90 both add "20" and so
                // share a key.
                sb.Append(0);
            }
            else if (contentLength <= 10)
            {
                sb.Append(10);
            }
            else if (contentLength <= 100)
            {
                sb.Append(20);
            }
            else if (contentLength <= 1000)
            {
                sb.Append(30);
            }
            else if (contentLength <= 10000)
            {
                sb.Append(40);
            }
            else if (contentLength <= 100000)
            {
                sb.Append(50);
            }
            else
            {
                sb.Append(100);
            }
            

            // Bytes are UTF-16 (Encoding.Unicode); changing the encoding changes every key.
            return Crc32.Compute(Encoding.Unicode.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Determine whether this request should be analyzed, based upon whether it has exceeded the set sample rate
        /// given the configured frequency (ex: 1 in 20)
        /// </summary>
        /// <param name="method">HttpMethod</param>
        /// <param name="uri">Uri stem</param>
        /// <param name="queryString">QueryString</param>
        /// <param name="contentLength">length of the HttpBody</param>
        /// <returns>true, if this request should be analyzed</returns>
        public static bool ShouldRequestBeAnalyzed(string method, string uri, string queryString, int contentLength)
        {
            if (!Enabled)
            {
                return true;
            }

            // With sampling values that cannot limit anything, every request is analyzed.
            if (Baseline <= 0 || _window.TotalSeconds <= 0 || Frequency <= 1)
            {
                // if all share characteristics are invalid, send data to TS for analysis
                // in any case if count < current count, api will send findings to TS
                return true;
            }

            var hash = ComputeCRCHash(method, uri, queryString, contentLength);

            if (!_sampleCache.TryGetValue(hash, out RequestSampleEntry entry))
            {
                // is a new hash, add and accept it
                _sampleCache.GetOrAdd(hash, (i) => new RequestSampleEntry(_dateTimeProvider.Now));
                // The first sighting of a key is always analyzed.
                return true;
            }

            // increment the counter for this request key
            if (entry.CurrentCount < int.MaxValue)
            {
                // The count stops at int.MaxValue so it never overflows.
                entry.CurrentCount++;
            }

            var now = _dateTimeProvider.Now;

            // Once the window has passed since the entry was created, the entry restarts at count
            // 1 and the request is analyzed.
            if (now - entry.Created > _window)
            {
                // Key exists and the window for this key has expired - it was ok before,
                // so accept
                _sampleCache.AddOrUpdate(
                    hash,
                    new RequestSampleEntry(now),
                    (i, existingEntry) =>
                        {
                            existingEntry.Created      = now;
                            existingEntry.CurrentCount = 1;
                            return entry;
                        });
                return true;
            }

            // key exists - if it less or equal the current count, its below the baseline of requests
            // for a recent area of code within the window, so let it pass through
            if (entry.CurrentCount <= Baseline)
            {
                return true;
            }

            // key exists and is above the baseline - admit every Nth request, where N is the frequency
            if (entry.CurrentCount % Frequency == 0)
            {
                return true;
            }

            // Key exists, is above the baseline and is not the Nth request in the window, so skip analysis
            return false;
        }

        public static void CleanupMap(int elapsedMs)
        {
            if (!Enabled)
            {
                // no need to cleanup
                return;
            }

            // Cleanup does nothing and the elapsed time is not counted while the cache holds fewer
            // than CLEANUP_THRESHOLD entries.
            if ((_sampleCache.Count < CLEANUP_THRESHOLD) )
            {
                return;
            }

            RequestSampleEntry value;
            DateTime now = _dateTimeProvider.Now;

            // how long since last cleanup
            if (_elapsedSinceLastCleanup > _cleanupInterval.TotalMilliseconds)
            {
                // If it is older than the cleanup interval, delete it
                var items = _sampleCache.Keys.ToList();

                int itemsRemoved = 0;
                foreach (var key in items)
                {
                    if (_sampleCache.TryGetValue(key, out value))
                    {
                        if (now - value.Created > _cleanupInterval)
                        {
                            // try to remove it, it may have been removed before we got here
                            if (_sampleCache.TryRemove(key, out value))
                            {
                                // then the Key has expired and can be removed
                                itemsRemoved++;
                            }
                        }
                    }
                }

                Logging.LogDebug($"Sampling cache cleanup completed - {itemsRemoved} items removed.");
                _elapsedSinceLastCleanup = 0;
            }
            else
            {
                _elapsedSinceLastCleanup += elapsedMs;
            }
        }

        /// <summary>
        /// returns the job to cleanup the cache
        /// </summary>
        /// <returns></returns>
        public static SensorBackgroundJob GetCleanupMapJob()
        {
            return new SensorBackgroundJob(SensorBackgroundJobType.CleanupSampling, CleanupMap);
        }
    }
}
