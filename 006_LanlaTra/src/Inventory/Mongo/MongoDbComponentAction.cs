/*
 * Data-flow action that records the MongoDB server a client talks to as a "db" architecture
 * component on the current request's activity. It finds the activity first, then asks the builder
 * to turn the intercepted object into a component. It adds the component only when both exist.
 * Either miss ends the call, with at most a trace log.
 */
using LanlaTra.DiagnosticTimings;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Inventory.Mongo
{
    public class MongoDbComponentAction : IDataFlowAction
    {
        #region Private Fields

        public const string CallbackRuleName = "MongoDbComponent";
        private readonly IRequestContext _requestContext;
        private readonly IMongoDbComponentBuilder _dbComponentBuilder;

        #endregion

        #region Constructors

        public MongoDbComponentAction(IRequestContext requestContext,
            IMongoDbComponentBuilder dbComponentBuilder)
        {
            _requestContext = requestContext;
            _dbComponentBuilder = dbComponentBuilder;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This action will add an architecture component `db` to the current activity,
        /// containing the remote host that MongoClient is communicating with
        /// </summary>
        /// <param name="context"></param>
        public void Execute(ref DataFlowContext context)
        {
            // Null when there is no current request or it has no activity. In that case the
            // builder and its reflection never run.
            RequestActivity activity = _requestContext.Current?.Activity;
            if (activity == null)
            {
                return;
            }

            // ThisObject is the object the builder reflects on to find the server address.
            var component = _dbComponentBuilder.Build(context.ThisObject);
            if (component == null)
            {
                Logging.GlobalLogger.Trace(() => $"MongoDbComponentAction - failed to build model of architecture component.");
                return;
            }

            // One component is added per execution, so repeated calls in the same request add one
            // each.
            activity.AddComponent(component);
            Logging.GlobalLogger.Trace(() => $"Detected MongoDB architecture component with host: {component.RemoteHost}");
        }

        #endregion
    }
}
