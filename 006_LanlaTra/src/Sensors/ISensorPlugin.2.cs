using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// Interface for CSharp plugins that want to be notified when an App has current properties with the server.
    /// </summary>
    public interface ISensorPlugin
    {
        /// <summary>
        /// Initialize the plugin after its value properties have been set.
        /// </summary>
        void Initialize();

        /// <summary>
        /// A method that is called when a sensors trace or trigger is observed.
        /// </summary>
        /// <param name="finding">The sensors finding</param>
        void ProcessFinding(FindingSensors finding);
    }
}
