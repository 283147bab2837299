/*
 * Finds the index in a URI string where a tag range begins, just past a recognized handler
 * extension, the application path, or the host or port. DetermineStart checks these anchors in
 * that order of preference. FindStart returns -1 when no anchor is found or when the computed
 * start lies beyond the end of the string.
 */
namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    using System;

    using global::LanlaTra.Utilities;

    public class UriTagRangeHelper
    {
        private readonly string _appPath;
        private readonly bool _urlIncludesPort;

        public UriTagRangeHelper(string appPath, string signature)
        {
            _appPath = appPath;
            // This flag is true only for the Uri.get_OriginalString signature, and it makes
            // root-mapped apps use the port instead of the host as the anchor.
            _urlIncludesPort = signature == "System.String System.Uri.get_OriginalString()";
        }

        public int FindStart(Uri uri, string target)
        {
            var start = DetermineStart(uri, target);
            // The loop body runs at most once and acts as a bound check. For example, with appPath
            // "/app" and target "/app/x", the start is 0+4+1=5, which is within length 6; with
            // target "/app", the start is 5, which is past length 4, so the result is -1.
            while (start <= target.Length)
            {
                return start;
            }

            return -1;
        }

        private int DetermineStart(Uri uri, string target)
        {
            //Search for common things to get tainted.
            var fileExtension = PathUtil.GetFileExtension(target);
            if (!string.IsNullOrEmpty(fileExtension) && IsRecognizedExtension(fileExtension))
            {
                var fileExtensionStart = target.IndexOf(fileExtension, StringComparison.InvariantCulture);
                // The start is placed one character past the end of the match, skipping whatever
                // character follows it.
                return fileExtensionStart <= -1 ? -1 : fileExtensionStart + fileExtension.Length + 1;
            }

            // if the app isn't mapped to a subdirectory, use a standard web path.
            if (_appPath == "/")
            {
                return DetermineStartForApplicationWithNoPath(uri, target);
            }

            var appPathTagStart = target.IndexOf(_appPath, StringComparison.InvariantCulture);
            return appPathTagStart <= -1 ? -1 : appPathTagStart + _appPath.Length + 1;
        }

        private int DetermineStartForApplicationWithNoPath(Uri uri, string target)
        {
            // if the target has a scheme of its own, HTTP/HTTPS/FTP/File/etc., search for it.
            if (!uri.IsAbsoluteUri)
            {
                // A relative URI has no host or port to skip, so the range starts at 0.
                return 0;
            }

            if (_urlIncludesPort)
            {
                var port = ":" + uri.Port;
                var portStart = target.IndexOf(port, StringComparison.InvariantCulture);
                // Unlike the other searches, a match at index 0 also counts as not found.
                if (portStart <= 0)
                {
                    return -1;
                }

                return portStart + port.Length + 1;
            }

            var host = uri.Host;
            var hostStart = target.IndexOf(host, StringComparison.InvariantCulture);
            return hostStart <= -1 ? -1 : hostStart + host.Length + 1;
        }

        private static bool IsRecognizedExtension(string extension)
        {
            // The comparison is exact and case-sensitive, so ".ASPX" is not recognized.
            return extension == ".aspx" || extension == ".ashx" || extension == ".asmx" || extension == ".svc";
        }
    }
}
