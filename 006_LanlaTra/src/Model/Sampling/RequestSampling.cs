/*
 * Decides whether an incoming request is analyzed by sampling repeats of similar requests. Each
 * request is reduced to a CRC32 of its method, URI, full query string and a content-length bucket.
 * The cache maps that hash to a count and a start time. The first Baseline hits in a window are
 * analyzed, then every Frequency-th hit, and the count restarts once the window has passed.
 * Settings are read at construction and reloaded when any sampling key changes.
 */
using System;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Model.Sampling
{
    public class RequestSampling
    {
        private readonly IConfiguration _config;
        private readonly IRequestSamplingCache _cache;
        private readonly IDateTime _dateTimeProvider;

        /// <summary>
        /// _window is the TimeSpan compared against entry ages; _samplingWindow is the configured
        /// number it is built from.
        /// </summary>
        private TimeSpan _window;
        private int _samplingWindow;

        public bool Enabled { get; private set; }

        public int Window
        {
            get
            {
                return _samplingWindow;
            }
            set
            {
                // The TimeSpan is rebuilt only when the number changes, so the two fields stay in
                // step.
                if (value != _samplingWindow)
                {
                    _samplingWindow = value;
                    _window = new TimeSpan(0, 0, _samplingWindow);
                }
            }
        }

        /// <summary>
        /// These defaults apply only until Configure runs, which the constructor does whenever a
        /// cache is supplied.
        /// </summary>
        public int Baseline { get; private set; } = 5;

        public int Frequency { get; private set; } = 5;

        public RequestSampling(IConfiguration config, IRequestSamplingCache cache, IDateTime dateTimeProvider)
        {
            _cache = cache;
            _dateTimeProvider = dateTimeProvider;
            _config = config;

            // With no cache, sampling stays disabled and no config handler is attached, so later
            // config changes cannot turn it on and every request is analyzed.
            if (_cache == null)
            {
                Enabled = false;
                Logging.LogError("RequestSampling initialized with NULL IRequestSamplingCache. Sampling will be disabled and all relevant requests will be analyzed.");
                return;
            }

            Configure(config);

            config.ConfigChanged += ConfigChanged;
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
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
            // The field is set directly instead of through Window, so _window is rebuilt here even
            // when the number is unchanged.
            _samplingWindow = config.GetIntValue("assess.sampling.window_ms");
            _window = new TimeSpan(0, 0, _samplingWindow);
        }

        private uint ComputeCRCHash(string method, string uri, string queryString, int contentLength)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(method);
            builder.Append(uri);

            string query = queryString;

            //for the hash, use the whole query string, not any sort of "event detail" version of it
            if (!string.IsNullOrEmpty(query))
            {
                builder.Append(query);
            }

            // Content length is bucketed by powers of ten so requests of similar size share a
            // hash. 0 adds "0", 1 to 10 adds "10", 11 to 100 adds "20", and so on up to "50", with
            // "100" above 100000; a negative length lands in the "10" bucket. Example: GET /a with
            // no query and 250 bytes hashes the text "GET/a30".
            if (contentLength == 0)
            {
                builder.Append(0);
            }
            else if (contentLength <= 10)
            {
                builder.Append(10);
            }
            else if (contentLength <= 100)
            {
                builder.Append(20);
            }
            else if (contentLength <= 1000)
            {
                builder.Append(30);
            }
            else if (contentLength <= 10000)
            {
                builder.Append(40);
            }
            else if (contentLength <= 100000)
            {
                builder.Append(50);
            }
            else
            {
                builder.Append(100);
            }

            // The text is hashed as UTF-16 bytes by Crc32.Compute, so requests producing the same
            // text share one cache entry.
            byte[] hashBytes = Encoding.Unicode.GetBytes(builder.ToString());
            return Crc32.Compute(hashBytes);
        }

        public bool ShouldRequestBeAnalyzed(string method, string uri, string queryString, int contentLength)
        {
            if(!Enabled)
            {
                return true;
            }
            // With Frequency 0 or 1 every request is analyzed anyway, and this check keeps the
            // modulo below from dividing by zero.
            if (Baseline <= 0 || _window.TotalSeconds <= 0 || Frequency <= 1)
            {
                return true;
            }

            uint crcHash = ComputeCRCHash(method, uri, queryString, contentLength);

            RequestSampleEntry entry;

            //If we've never seen this request, then add an entry for it
            if (!_cache.TryGetValue(crcHash, out entry))
            {
                // GetOrAdd keeps whichever entry won if another thread added the same hash first;
                // either way this request is analyzed.
                _cache.GetOrAdd(crcHash, i => new RequestSampleEntry(_dateTimeProvider.Now));
                return true;
            }
            else
            {
                // The count is raised before the window check and stops at Int32.MaxValue instead
                // of wrapping negative.
                if (entry.CurrentCount < Int32.MaxValue) entry.CurrentCount++;
            }

            DateTime now = _dateTimeProvider.Now;

            // An entry older than the window is reset in place to start at now with count one, and
            // this request is analyzed as the first of the new window.
            if (now - entry.Created > _window)
            {
                _cache.AddOrUpdate(crcHash, new RequestSampleEntry(now), (i, existingEntry) => { existingEntry.Created = now; existingEntry.CurrentCount = 1; return entry; });
                return true;
            }
            else if (entry.CurrentCount <= Baseline)
            {
                // Example with Baseline 5 and Frequency 5 inside one window: hits 1 to 5 are
                // analyzed, 6 to 9 are skipped, then 10, 15, 20 and so on are analyzed.
                return true;
            }
            else if (entry.CurrentCount % Frequency == 0)
            {
                return true;
            }

            return false;
        }
    }
}
