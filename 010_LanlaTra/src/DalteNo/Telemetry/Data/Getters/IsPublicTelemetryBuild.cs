namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// This class serves as a data store for anything telemetry data that
    /// depends on the build that has been published.
    /// </summary>
    public class IsPublicTelemetryBuild
    {
        /// <summary>
        /// This flag only gets set to false prior to publishing a private build.
        /// </summary>
        private const bool PublicBuildFlag = true;

        /// <summary>
        /// Returns a compile-time constant, so the answer is fixed per build and never varies at
        /// run time.
        /// </summary>
        public bool IsPublicBuild()
        {
            return PublicBuildFlag;
        }
    }
}
