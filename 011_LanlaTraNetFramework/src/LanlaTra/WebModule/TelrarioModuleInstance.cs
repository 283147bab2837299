using LanlaTra.Sensors;

using DalteNo.CommonConfig;

using LanlaTra.Model;

namespace LanlaTra.WebModule
{
    /// <summary>
    /// Holds an instance of an IAgentContext, SensorsInitState, and the Config being used.
    /// 
    /// These objects allow the encapsulation of our global variables.
    /// </summary>
    public class TelrarioModuleInstance
    {
        public SensorsInitState SensorState { get; set; }
        public IAgentContext Context { get; set; }
        public IConfig Config { get; set; }

        public TelrarioModuleInstance(SensorsInitState sensorState, IAgentContext context, IConfig config)
        {
            SensorState = sensorState;
            Context = context;
            Config = config;
        }
    }
}
