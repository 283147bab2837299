using LanlaTra;
using System;
using System.Collections.Generic;
using System.Web;

using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using DalteNo4.DataStructures;
using LanlaTra.DataFlow;
using EvraRel.DataFlow;
using LanlaTra.Ioc;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.SensorInitialization;
using EvraRel.Model;

namespace EvraRel
{
    /// <summary>
    /// The EventController class is the main class where framework
    /// dependent code (currently .NET platform stuff like CLR profiling or HttpModule)
    /// interfaces with the .NET agent sensors.
    /// </summary>
    public static class EventController
    {

        /// <summary>
        /// Pre-initializes the dataflow sensors to work in Inventory mode.
        /// </summary>
        public static void InitializeForActivity(IDataStructureFactory dataStructureFactory, DalteNo.SensorsMessages.SensorConfigDTO config)
        {
            DalteNo.Utilities.Logging.LogInfo("Inventory mode - using request trace map.");
            // Inventory mode needs only a thread context map; no stack-trace store is created
            // because data flow is not tracked.
            IThreadContextMap threadContextMapObj = new ThreadContextMap();
            EventControllerCommon.InitializeForActivityOnly(config, dataStructureFactory, threadContextMapObj);
            // App info is recorded after the activity sensors are set up, keyed by the
            // application's virtual path.
            SensorInit.InitializeAppInfo(HttpRuntime.AppDomainAppVirtualPath);
        }

        /// <summary>
        /// Only called by the profiler, this registers profiler callbacks that
        /// will initialize sensors when a given thread enters its first
        /// non-ctor non-framework method (aka, a valid entry point into the app).
        /// </summary>
        public static void InitializeWithProfiling(ConfigPolicyDTO configAndPolicy)
        {
            // Setup failures are logged and swallowed so that a sensor error never propagates into
            // the profiler callback or the hosting process.
            try
            {

                // Both creators are registered: the default set covers actions common to all
                // runtimes, and the CLR 4 creator adds actions only available on the newer
                // runtime.
                var dataflowActionCreators = new List<IDataFlowActionCreator>
                {
                    new DefaultDataFlowActionCreator(),

                    // Add the CLR 4.0 sensors to list of Action Creators:
                    new Clr4DataFlowActionCreator()
                };

                IThreadContextMap threadContextMap = new ThreadContextMap();
                IStackTraceDictionary stackTraceDictionary = new StackTraceDictionary();
                IDataStructureFactory dataStructureFactory = new DataStructureFactory();

                // Sensors are scoped to the application's virtual path, taken from the hosting
                // runtime rather than from the passed configuration.
                SensorInit.InitializeApplication(HttpRuntime.AppDomainAppVirtualPath,
                    dataflowActionCreators,
                    threadContextMap,
                    stackTraceDictionary,
                    dataStructureFactory,
                    configAndPolicy
                   );
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.ToString());
                // Returning here leaves the sensors uninitialized; no error is rethrown to the
                // caller.
                return;
            }
        }
    }
}
