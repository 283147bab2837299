using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// Holds the request data, the Assess trace map and the input sources of a thread.
    /// </summary>
    public class ThreadContext
    {
        /// <summary>
        /// General context used by all request-based actions for the harvester
        /// </summary>
        public RequestContext RequestData { get; }

        /// <summary>
        /// A reference to the agent's TraceMap implementation for Assess
        /// </summary>
        public ITraceMap AssessTraceMap { get; }

        /// <summary>
        /// The dictionary is safe for concurrent access, but the List values inside it are not
        /// synchronized by this type.
        /// </summary>
        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; }

        /// <summary>
        /// Stores the given references as they are, without copying or checking them for null.
        /// </summary>
        public ThreadContext(RequestContext requestData, ITraceMap assessTraceMap, ConcurrentDictionary<InputOriginSourceType, List<string>> inputSources)
        {
            RequestData = requestData;
            AssessTraceMap = assessTraceMap;
            InputSources = inputSources;
        }
    }

    /// <summary>
    /// Property names used in the properties of a finding event
    /// </summary>
    public static class FindingProperties
    {
        /// <summary>
        /// The property name for storing raw request data which triggered this finding; in JSON format
        /// </summary>
        public const string Data = "data";
        
        /// <summary>
        /// The property name for storing the runtime platform, such as .NET, .NETCore, or Java
        /// </summary>
        public static string Platform = "platform";

        /// <summary>
        /// The property name for storing the name of the Mvc controller in which the code reside
        /// </summary>
        public static string MvcController = "mvc-controller";
        
        /// <summary>
        /// The property name for storing the name of the Mvc route used to reach the code
        /// </summary>
        public static string MvcRoute = "mvc-route";
        
        /// <summary>
        /// The property name for storing the name of the Mvc controller's method in which the code reside
        /// </summary>
        public static string MvcAction = "mvc-action";
        
        /// <summary>
        /// The property name for storing the name of the WebForms page in which the code reside
        /// </summary>
        public static string WebFormsPage = "webforms-page";
        
        /// <summary>
        /// The property name for storing the name of the specific WebForms control that issues a postback request to
        /// this webform.
        /// </summary>
        public static string WebFormsPostbackControl = "webforms-postback-control";
        
        /// <summary>
        /// The property name for storing the name of the ASMX service in which the code reside
        /// </summary>
        public static string AsmxService = "asmx-service";
        
        /// <summary>
        /// The property name for storing the name of the ASMX method in which the code reside
        /// </summary>
        public static string AsmxMethod = "asmx-soap-action";
        
        /// <summary>
        /// The property name for storing the name of the WCF service in which the code reside
        /// </summary>
        public static string WcfService = "wcf-service";
        
        /// <summary>
        /// The property name for storing the name of the WCF method in which the code reside
        /// </summary>
        public static string WcfMethod = "wcf-method";
        
        /// <summary>
        /// The property name for storing the name of the WebApi controller in which the code reside
        /// </summary>
        public static string WebApiController = "webapi-controller";
        
        /// <summary>
        /// The property name for storing the name of the WebApi route used to reach the code
        /// </summary>
        public static string WebApiRoute = "webapi-route";
        
        /// <summary>
        /// The property name for storing the name of the WebApi controller's method in which the code reside
        /// </summary>
        public static string WebApiAction = "webapi-action";

        /// <summary>
        /// The property name for storing a key attribute for observed routes awarding us "Route Coverage"
        /// </summary>
        public static string ObservedRouteSignature = "route-signature";
    }
}
