/*
 * Reads the app domain configuration file once, on first use, and collects the name/value pairs
 * under system.webServer/httpProtocol/customHeaders. It then asks the frame-breaking inspector
 * whether those headers prevent clickjacking. Both public accessors trigger Initialize. Initialize
 * uses a lock around a volatile flag, so across threads only one read and parse takes place. When
 * the file is missing, unreadable or unparsable, the result is an empty header list and false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Model;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules;
using NLog;
using DalteNo.Utilities;

namespace LanlaTra.AspNet.Assess.ResponseAnalysis
{
    public class AspNetServerHeadersProvider : IServerHeadersProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AspNetServerHeadersProvider");

        private const string CustomHeadersXPath = "configuration/system.webServer/httpProtocol/customHeaders/add";

        private readonly IFileWrap _file;
        private readonly IFrameBreakingHeaderInspector _inspector;

        private readonly object _lock = new object();

        /// <summary>
        /// Volatile so that a thread seeing true outside the lock also sees the header list and
        /// clickjacking result written before it.
        /// </summary>
        private volatile bool _initialized;
        private List<TelrarioHttpHeader> _headers = new List<TelrarioHttpHeader>();
        private bool _isClickJackingDisabled;
        /// <summary>
        /// The first read can block while another thread holds the lock during initialization.
        /// </summary>
        public bool IsClickJackingDisabledByServerHeader
        {
            get
            {
                if (!_initialized)
                {
                    Initialize();
                }

                return _isClickJackingDisabled;
            }
        }

        public AspNetServerHeadersProvider(IFileWrap file, IFrameBreakingHeaderInspector inspector)
        {
            _file = file;
            _inspector = inspector;
        }

        /// <summary>
        /// The same list instance is returned on every call, so all callers share it.
        /// </summary>
        public List<TelrarioHttpHeader> GetServerHeaders()
        {
            if (!_initialized)
            {
                Initialize();
            }

            return _headers;
        }

        private void Initialize()
        {
            lock (_lock)
            {
                // Second check inside the lock. A thread that waited while another initialized
                // returns here without reading the file again.
                if (_initialized)
                {
                    return;
                }

                // Set once reading ends, even on failure, so a failed read is never retried; later calls get the empty
                // list and false.
                try
                {
                    // Get the path to the web.config
                    var configFileName = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                    var contents = ReadWebConfig(configFileName);

                    // A null result from ReadWebConfig, from a missing or failing file, leaves the
                    // empty list and false in place.
                    if (!string.IsNullOrEmpty(contents))
                    {
                        // web.config XML contents
                        _headers = GetServerHeaders(contents);
                        _isClickJackingDisabled = _inspector.DoHeadersPreventClickJacking(_headers);
                    }
                }
                finally
                {
                    _initialized = true;
                }
            }
        }
        /// <summary>
        /// Returns the file text, or null when the file does not exist or reading throws. Each
        /// failure is logged rather than propagated.
        /// </summary>
        private string ReadWebConfig(string fileName)
        {
            if (_file.Exists(fileName))
            {
                Logger.Debug(() => "Initializing server headers from the web.config located at '" + fileName + "'.");
                try
                {
                    return _file.ReadAllText(fileName);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error reading system.webServer from web.config. The agent won't recognize the response headers set in the web.config.");
                    Logger.Error("File path: '" + fileName + "'.");
                }
            }
            else
            {
                Logger.Warn("The app domain configuration file does not exist at '" + fileName + "'. The agent won't recognize response headers set in the web.config. This is informative only, no action is required.");
            }
            return null;
        }

        /// <summary>
        /// Parses web.config XML. For example, an add element with name X-Frame-Options and value
        /// DENY yields one header. An entry missing either attribute, or with an empty one, is
        /// skipped. If parsing throws, the list gathered up to that point is returned.
        /// </summary>
        public static List<TelrarioHttpHeader> GetServerHeaders(string xml)
        {

            var headers = new List<TelrarioHttpHeader>();
            try
            {
                using (var reader = XmlUtils.CreateSafeXmlReader(xml))
                {
                    var doc = new XPathDocument(reader);
                    var nav = doc.CreateNavigator();
                    // The path is relative to the document root, so it matches only when the root
                    // element is named configuration. Element names are compared case-sensitively.
                    var iterator = nav.Select(CustomHeadersXPath);

                    if (iterator.Count > 0)
                    {
                        while (iterator.MoveNext())
                        {
                            var name = iterator.Current?.GetAttribute("name", "");
                            var value = iterator.Current?.GetAttribute("value", "");
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                            {
                                headers.Add(new TelrarioHttpHeader(name, value));
                                Logger.Debug(() => $"Identified custom server header '{name}:{value}'");
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Error(e, "Error parsing web.config XML. The agent won't recognize response headers set in the web.config");
            }
            return headers;
        }
    }
}
