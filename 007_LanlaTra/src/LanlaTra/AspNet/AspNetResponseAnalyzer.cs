/*
 * Adapts response analysis to ASP.NET on .NET Framework. The constructor resolves the session
 * cookie name and builds the cookie matcher. Analyze forwards each response to a
 * NetFrameworkResponseAnalyzer, which is created on the first call with double-checked locking so
 * that concurrent first calls share one instance.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Assess.ResponseAnalysis;
using LanlaTra.Assess.ResponseAnalysis.Rules;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTraNetFramework.Assess.ResponseAnalysis;
using LanlaTraNetFramework.Utilities;

namespace LanlaTra.AspNet
{
    public class AspNetResponseAnalyzer : IResponseAnalyzer
    {
        private readonly AspnetCookieUtil _cookieUtil;
        private readonly Common.Configurations.IConfiguration _configuration;
        private readonly IFileWrap _fileWrap;
        private readonly object _lock = new object();

        private NetFrameworkResponseAnalyzer _analyzer;

        public AspNetResponseAnalyzer(Common.Configurations.IConfiguration configuration, IConfigurationManagerWrap configurationManager, IFileWrap fileWrap)
        {
            _configuration = configuration;

            // The name is resolved once here, so later changes to the sessionState section do not
            // reach this instance.
            var sessionCookieName = GetSessionCookieName(configurationManager);
            _cookieUtil = new AspnetCookieUtil(sessionCookieName, ".ASPXFORMSAUTH", "FedAuth");
            _fileWrap = fileWrap;
        }

        /// <summary>
        /// Returns the configured cookieName when the section is a SessionStateSection with a
        /// non-empty name. A missing section, a different section type or an empty name falls back
        /// to the ASP.NET default.
        /// </summary>
        private static string GetSessionCookieName(IConfigurationManagerWrap configurationManager)
        {
            if (configurationManager.GetSection("system.web/sessionState") is System.Web.Configuration.SessionStateSection sessionStateSection &&
                !string.IsNullOrEmpty(sessionStateSection.CookieName))
            {
                return sessionStateSection.CookieName;
            }
            return "ASP.NET_SessionId";
        }


        public List<FindingSensors> Analyze(ResponseDefinition response, string virtualPath)
        {
            if (_analyzer == null)
            {
                InitializeAnalyzer();
            }
            return _analyzer.Analyze(response, virtualPath);
        }

        private void InitializeAnalyzer()
        {
            lock (_lock)
            {
                // The check outside the lock keeps later calls from locking. This second check,
                // inside the lock, stops two threads that both saw null from building two
                // analyzers.
                if (_analyzer == null)
                {
                    _analyzer = new NetFrameworkResponseAnalyzer(_configuration, _cookieUtil, _fileWrap);
                }
            }
        }

    }
}
