/*
 * Finds where the request-controlled part of a Uri string begins. If the string has a recognized
 * page extension, the start is just past that extension. Otherwise the start is just past the
 * application virtual path; for a root application it is past the port when reading OriginalString
 * and past the host for the other getters. Every found position skips one extra character, and -1
 * means no start was found.
 */
using DalteNo.Utilities;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// This class helps determine the appropriate place to start the tag range for a Uri string.
    /// </summary>
    public class UriTagRangeHelper
    {
        private readonly string _appPath;
        /// <summary>
        /// Only OriginalString is treated as keeping the port in the string.
        /// </summary>
        private readonly bool _urlIncludesPort;

        public UriTagRangeHelper(string appPath, string signature)
        {
            this._appPath = appPath;
            this._urlIncludesPort = signature == "System.String System.Uri.get_OriginalString()";
        }

        public int FindStart(System.Uri uri, string target)
        {
            var pos = this.DetermineStart(uri, target);
            if (pos > target.Length)
            {
                return -1;
            }

            return pos;
        }

        private int DetermineStart(System.Uri uri, string target)
        {
            var extension = PathUtil.GetFileExtension(target);

            if (string.IsNullOrEmpty(extension) || !IsRecognizedExtension(extension))
            {
                if (this._appPath == "/")
                {
                    // the application virtual path is root
                    return this.DetermineStartForApplicationWithNoPath(uri, target);
                }

                var pos = target.IndexOf(this._appPath, System.StringComparison.OrdinalIgnoreCase);
                if (pos > -1)
                {
                    return pos + this._appPath.Length + 1;
                }
            }
            else
            {
                var pos = target.IndexOf(extension, System.StringComparison.OrdinalIgnoreCase);
                if (pos > -1)
                {
                    return pos + extension.Length + 1;
                }
            }

            return -1;
        }

        private int DetermineStartForApplicationWithNoPath(System.Uri uri, string target)
        {
            if (this._urlIncludesPort)
            {
                var temp = ":" + uri.Port;
                var pos = target.IndexOf(temp, System.StringComparison.OrdinalIgnoreCase);
                if (pos > 0)
                {
                    return pos + temp.Length + 1;
                }
            }
            else
            {
                var host = uri.Host;
                var pos = target.IndexOf(host, System.StringComparison.OrdinalIgnoreCase);
                if (pos > -1)
                {
                    return pos + host.Length + 1;
                }
            }

            return -1;
        }

        private static bool IsRecognizedExtension(string extension)
        {
            // Matched case-sensitively, so ".ASPX" is not recognized.
            switch (extension)
            {
                case ".aspx":
                case ".ashx":
                case ".asmx":
                case ".svc":
                    return true;
            }

            return false;
        }
    }
}
