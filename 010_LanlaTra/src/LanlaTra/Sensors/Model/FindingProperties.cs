/*
 * Defines the string keys under which finding details are recorded: a data key, keys naming the
 * platform, view and the MVC, WebForms, ASMX, WCF and Web API controller, route, action, page or
 * method involved, keys for an observed route's signature and method, and keys for supplemental
 * request data.
 */
namespace LanlaTra.Sensors.Model {
    public static class FindingProperties {
        /// <summary>
        /// As a const, this value is compiled into each caller, while the other keys are static
        /// fields read at run time.
        /// </summary>
        public const string Data = "data";

        public static string Platform = "platform";
        public static string View = "view";
        public static string MvcController = "mvc-controller";
        public static string MvcRoute = "mvc-route";
        public static string MvcAction = "mvc-action";
        public static string WebFormsPage = "webforms-page";
        public static string WebFormsPostbackControl = "webforms-postback-control";
        public static string AsmxService = "asmx-service";
        public static string AsmxMethod = "asmx-soap-action";
        public static string WcfService = "wcf-service";
        public static string WcfMethod = "wcf-method";
        public static string WebApiController = "webapi-controller";
        public static string WebApiRoute = "webapi-route";
        public static string WebApiAction = "webapi-action";

        /// <summary>
        /// These two keys describe the route as it was seen on the request.
        /// </summary>
        public static string ObservedRouteSignature = "route-signature";
        public static string ObservedRouteMethod = "route-method";

        // Keys of the request activity's supplemental data.
        public static string QueueName = "queue-name";
        public static string ProcedureName = "procedure-name";
        public static string DatabaseComponent = "database-component";
        public static string WebServiceComponent = "webservice-component";
    }
}
