/*
 * Reports the response headers an ASP.NET application declares under customHeaders in its
 * configuration file, and whether those headers prevent clickjacking. Either public read starts
 * one lazy, locked load. The load reads the app domain's configuration file through the file
 * wrapper, parses it with the static GetServerHeaders overload and passes the resulting list to
 * the frame-breaking inspector. The list and the clickjacking result are computed together once
 * and then reused by every later call.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Model;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules;

namespace LanlaTra.AspNet.Product.Assess.ResponseAnalysis
{
    public class AspNetServerHeadersProvider : IServerHeadersProvider
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AspNetServerHeadersProvider));

        /// <summary>
        /// Volatile so the unlocked checks in the two public members see the value written inside
        /// the lock; with the recheck in Initialize this gives double-checked loading.
        /// </summary>
        private volatile bool _initialized;
        private bool _isClickJackingDisabled;
        
        private readonly IFileWrap _file;
        private readonly IFrameBreakingHeaderInspector _inspector;
        private readonly object _lock = new object();
        
        /// <summary>
        /// Starts empty and is replaced at most once by Initialize; GetServerHeaders returns this
        /// same list instance on each call, not a copy.
        /// </summary>
        private List<TelrarioHttpHeader> _headers = new List<TelrarioHttpHeader>();

        private const string CustomHeadersXPath = "configuration/system.webServer/httpProtocol/customHeaders/add";
        
        public AspNetServerHeadersProvider(IFileWrap file, IFrameBreakingHeaderInspector inspector)
        {
            _file = file;
            _inspector = inspector;
        }

        public bool IsClickJackingDisabledByServerHeader
        {
            get
            {
                if(_initialized == false)
                {
                    Initialize();
                }
                
                return _isClickJackingDisabled;
            }
        }

        public List<TelrarioHttpHeader> GetServerHeaders()
        {
            if(_initialized == false)
            {
                Initialize();
            }

            return _headers;
        }

        private void Initialize()
        {
            lock (_lock)
            {
                // A thread that waited on the lock while another thread loaded finds the flag set
                // here and returns without reading the file again.
                if (_initialized)
                {
                    return;
                }

                string fileName = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                var webConfigXml = ReadWebConfig(fileName);
                if (!string.IsNullOrEmpty(webConfigXml))
                {
                    _headers = GetServerHeaders(webConfigXml);
                    _isClickJackingDisabled = _inspector.DoHeadersPreventClickJacking(_headers);
                }

                // Set after reading the file, so the results are ready before other threads see the
                // flag; a missing, unreadable or empty file is never retried and both results keep
                // their defaults: an empty list and false.
                _initialized = true;
            }
        }

        /// <summary>
        /// Returns the file text, or null when the file does not exist or reading throws; both
        /// cases are logged, and the caller then keeps its defaults.
        /// </summary>
        private string ReadWebConfig(string fileName)
        {
            if (_file.Exists(fileName))
            {
                Logger.Debug(() => $"Initializing server headers from the web.config located at '{fileName}'.");
                try
                {
                    return _file.ReadAllText(fileName);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error reading system.webServer from web.config. The agent won't recognize the response headers set in the web.config.");
                    Logger.Error($"File path: '{fileName}'.");
                }
            }
            else
            {
                Logger.Warn(
                    $"The app domain configuration file does not exist at '{fileName}'. The agent won't recognize response headers set in the web.config. This is informative only, no action is required.");
            }

            return null;
        }
        
        /// <summary>
        /// Static so raw XML can be parsed without the file system. Each add element under
        /// customHeaders with a non-empty name and value becomes one header, in document order. For
        /// example, an add with name X-Frame-Options and value DENY yields X-Frame-Options:DENY. An
        /// add without a value attribute is skipped because GetAttribute returns an empty string
        /// for a missing attribute.
        /// </summary>
        public static List<TelrarioHttpHeader> GetServerHeaders(string xml)
        {
            var headers = new List<TelrarioHttpHeader>();
            try
            {
                using (var reader = XmlUtils.CreateSafeXmlReader(xml))
                {
                    // XPathDocument loads the whole input here, so malformed XML throws before any
                    // node is read, and the catch below returns an empty list.
                    var xpathDocument = new XPathDocument(reader);
                    // configuration/system.webServer/httpProtocol/customHeaders/add
                    XPathNodeIterator xpathNodes = xpathDocument.CreateNavigator().Select(CustomHeadersXPath);
                    if (xpathNodes.Count > 0)
                    {
                        while (xpathNodes.MoveNext())
                        {
                            string name = xpathNodes.Current?.GetAttribute("name", "");
                            var value = xpathNodes.Current?.GetAttribute("value", "");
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
