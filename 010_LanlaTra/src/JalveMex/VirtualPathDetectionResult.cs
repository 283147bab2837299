using JalveMex.Framework;

namespace JalveMex
{
    /// <summary>
    /// Represents the outcome of attempting to detect a virtual path.
    /// </summary>
    public class VirtualPathDetectionResult
    {
        /// <summary>
        /// Gets or sets the detected virtual path.
        /// </summary>
        public string VirtualPath { get; set; }

        /// <summary>
        /// Gets or sets the detection result type that indicates how the virtual path was found or why it wasn't.
        /// </summary>
        public VirtualPathDetectionSource Source { get; set; }

        /// <summary>
        /// Initializes an instance of type <see cref="VirtualPathDetectionResult"/> with a virutal path and result.
        /// </summary>
        /// <param name="virtualPath">The path on which the application is configured to run under.</param>
        /// <param name="source">The resulting type that indicates how a virtual path was found or why it wasn't.</param>
        public VirtualPathDetectionResult(string virtualPath, VirtualPathDetectionSource source)
        {
            VirtualPath = virtualPath;
            Source = source;
        }
    }
}
