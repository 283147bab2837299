/*
 * Acts as the dataflow action for the MongoDbComponent rule. Execute takes the current thread's
 * request activity, asks the component builder to model databases from the instrumented object in
 * the context, and adds each resulting component to that activity.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;

namespace LanlaTra.Product.Inventory.Mongo
{
    public class MongoDbComponentAction : IDataflowAction
    {
        public const string CallbackRuleName = "MongoDbComponent";

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(MongoDbComponentAction));

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IMongoDbComponentBuilder _dbComponentBuilder;

        public MongoDbComponentAction(
            IThreadDataContainer threadDataContainer,
            IMongoDbComponentBuilder dbComponentBuilder)
        {
            _threadDataContainer = threadDataContainer;
            _dbComponentBuilder = dbComponentBuilder;
        }

        public void Execute(ref DataflowContext context)
        {
            // Without a request in progress there is nothing to attach components to, so the
            // builder is not even called.
            RequestActivity requestActivity = _threadDataContainer.ThreadData.RequestActivity;
            if (requestActivity == null)
            {
                return;
            }

            // The builder receives the object the instrumented call ran on; a null result means no
            // model could be built, while an empty sequence simply adds nothing.
            IEnumerable<ApplicationInventoryComponent> databases = _dbComponentBuilder.Build(context.ThisObject);
            if (databases == null)
            {
                Logger.Trace(() => "Failed to build model of architecture component.");
                return;
            }

            foreach (ApplicationInventoryComponent database in databases)
            {
                requestActivity.AddComponent(database);

                // The lambda form defers building the message until Trace logging is actually
                // enabled.
                Logger.Trace(() => $"Detected MongoDB architecture component with host: {database.RemoteHost} and port: {database.RemotePort}");
            }
        }
    }
}
