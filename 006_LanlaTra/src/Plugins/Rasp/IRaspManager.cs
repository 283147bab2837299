using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Rasp;
using System;
using System.Collections.Generic;

namespace LanlaTra.Plugins.Rasp
{
    public interface IRaspManager
    {
        /// <summary>
        /// Gets the list of Rasp rules.
        /// </summary>
        List<RaspRule> Rules { get; }
        /// <summary>
        /// Records attack samples reported by the rules.
        /// </summary>
        RaspSampleRecorder SampleRecorder { get; }
        RaspContext CurrentContext { get; }
        /// <summary>
        /// Initializes this instance of Rasp.
        /// </summary>
        void Initialize();
        /// <summary>
        /// Reconfigures Rasp based on the given settings.
        /// </summary>
        void Reconfigure(Config config,  DefendSettings defend, AppCreationSettings appSettings);
        /// <summary>
        /// Rule evaluations cached by value and rule id.
        /// </summary>
        IAnalysisCache AnalysisCache { get; }
        IpBlocklistEntry[] IpWhiteList { get; }
        ProtectSearcherSettings SearcherSettings { get; }
        /// <summary>
        /// When true, sink hooks such as deserialization return without checking.
        /// </summary>
        bool SinksDisabled { get; }
        IDataStructureFactory DataStructureFactory { get; }
        /// <summary>
        /// Returns the application's configuration for the given rule.
        /// </summary>
        ProtectionRule GetAppRuleConfiguration(RaspRule rule);
        /// <summary>
        /// Tells Rasp that a new request is being evaluated somewhere.
        /// </summary>
        void OnRequestStart(RequestContext request);
        /// <summary>
        /// Tells Rasp that an HTTP request has ended.  It should release any resources it has for the request.
        /// </summary>       
        void OnRequestEnd(RequestContext request, ResponseDefinition response);
        /// <summary>
        /// Tells Rasp about a parameter that has been resolved, along with its value(s).
        /// </summary>
        void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues);
        /// <summary>
        /// Tells Rasp about new body inputs that have been parsed for the request.
        /// </summary> 
        void OnBodyInputReceived(RequestContext request, List<BodyParsingInput> inputList);
        /// <summary>
        /// Tells Rasp about a database query that has been generated for this request.
        /// </summary>
        void OnDatabaseQueryIssued(DatabaseType type, string query);
        /// <summary>
        /// Tells Rasp a command was executed in the process.
        /// </summary>
        void OnCommandExecuted(String fileName, String arguments);

        /// <summary>
        /// Tells Rasp that the application is about to open a file. 
        /// </summary>
        void OnFileHandleOpened(String filePath);

        /// <summary>
        /// Notifies RASP listeners that a file upload has occurred
        /// </summary>
        /// <param name="context">an HttpRequestContext</param>
        /// <param name="fileName">file name with path</param>
        void OnFileUploadResolved(RequestContext context, string fileName);
        /// <summary>
        /// Called when an XmlReader reads XML data
        /// </summary>
        void OnXmlRead(Object thisObject);
        /// <summary>
        /// Runs before parsing a DTD from between the bracketed block in a document
        /// </summary>
        void OnDtdParseStart(object thisObject, object[] paramArray);
        /// <summary>
        /// Runs before parsing a DTD from a standalone file (used in .NET 2.0)
        /// </summary>
        void OnDtdParseStartClr2(object thisObject, object[] paramArray);

        /// <summary>
        /// Runs when a DTD has been completely finished parsing
        /// </summary>
        void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync);

        /// <summary>
        /// Checks a type about to be deserialized against the deserialization rule; this may throw
        /// when blocking.
        /// </summary>
        void OnDeserializing(string typeName, string deserializerName);
        /// <summary>
        /// Indicates whether the Rasp should analyze all response bodies, including HTML, JS, CSS, and JSON.  This
        /// can be VERY expensive, so it should be used only when necessary.
        /// </summary>
        /// <returns></returns>
        bool NeedsToAnalyzeFullResponses();

        /// <summary>
        /// Determines if the Rule should block or not.
        /// </summary>
        /// <returns>True if blocking, false if inventorying</returns>
        bool IsRuleBlocking(RaspRule rule);
    }
}
