namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    using System;

    using LanlaTra.Utilities;

    /// <summary>
    /// Class to help tag constructing inputs, so that the attack value that we present can be pinpointed. Those
    /// attack values usually include the first URI path after the base path.
    /// </summary>
    public class UriTagRangeHelper
    {
        private readonly string _appPath;
        private readonly bool _urlIncludesPort;

        /// <summary>
        /// Initializes a new instance of the <see cref="UriTagRangeHelper"/> class.
        /// </summary>
        /// <param name="appPath">The application path.</param>
        /// <param name="signature">The signature of the uri format corresponding to the agent sensor method.</param>
        public UriTagRangeHelper(string appPath, string signature)
        {
            _appPath = appPath;
            _urlIncludesPort = signature == "System.String System.Uri.get_OriginalString()";
        }

        /// <summary>
        /// Finds the starting index.
        /// </summary>
        /// <param name="uri">target uri</param>
        /// <param name="target">target string to find start</param>
        /// <returns>starting index</returns>
        public int FindStart(Uri uri, string target)
        {
            var start = this.DetermineStart(uri, target);
            while (start <= target.Length)
            {
                return start;
            }

            return -1;
        }

        private int DetermineStart(Uri uri, string target)
        {
            var extension = PathUtil.GetFileExtension(target);
            if (string.IsNullOrEmpty(extension) || !IsRecognizedExtension(extension))
            {
                if (_appPath == "/")
                {
                    // the application is running at path /, such as http://localhost:8080, so just return the start position
                    return this.DetermineStartForApplicationWithNoPath(uri, target);
                }

                var index = target.IndexOf(_appPath, StringComparison.InvariantCulture);
                if (index > -1)
                {
                    // +1 for length of the forward slash
                    return index + _appPath.Length + 1;
                }

                return -1;
            }

            var extensionIndex = target.IndexOf(extension, StringComparison.InvariantCulture);
            return extensionIndex > -1 ? extensionIndex + extension.Length + 1 : -1;
        }

        private int DetermineStartForApplicationWithNoPath(Uri uri, string target)
        {
            if (!uri.IsAbsoluteUri)
            {
                return 0;
            }

            while (_urlIncludesPort)
            {
                var match = ":" + uri.Port;
                var index = target.IndexOf(match, StringComparison.InvariantCulture);
                // port is followed by a path '/' character so + 1 to include the slash
                return index > 0 ? index + match.Length + 1 : -1;
            }

            var host = uri.Host;
            var hostIndex = target.IndexOf(host, StringComparison.InvariantCulture);
            // host name is either followed by a port or a path '/' character so + 1 to include the slash
            return hostIndex > -1 ? hostIndex + host.Length + 1 : -1;
        }

        private static bool IsRecognizedExtension(string extension)
        {
            return extension == ".aspx" || extension == ".ashx" || extension == ".asmx" || extension == ".svc";
        }
    }
}
