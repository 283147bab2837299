namespace DalteNo.Telemetry
{
    /// <summary>
    /// Helper class for constructing telemetry requests
    /// </summary>
    public interface ITelemetryHelper
    {
        /// <summary>
        /// Creates a valid path for a given suffix based on the base path.
        ///
        /// The base path takes the form of /foo/bar/api and the final created path generally is
        /// appended as /api/{suffix}.
        ///
        /// For example, given /foo/bar/api, calling this with suffix foo/baz
        /// will create /foo/bar/api/foo/baz
        ///
        /// If your telemetry service fails to resolve a request, it's highly likely time to update the
        /// function implementation or have a closer look at how the final uri is generated in practice.
        /// </summary>
        string CreatePath(string pathSuffix);
    }
}
