using System;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.DataFlow.Propagator.Creators
{
    /// <summary>
    /// A utility class for taking a uri and a string and determining if that string is present in the uri.
    /// the match has to be a partial, starting at "/" and ending where query params or the end of the
    /// uri has been reached.  This is each to handle both absolute and relative urls
    /// </summary>
    public class UriTagRangeHelper
    {
        private readonly string appPath;
        private readonly bool useFullUri;

        public UriTagRangeHelper(string appPath, string signature)
        {
            this.appPath = appPath;
            // Only the OriginalString getter keeps scheme, host and port, so only then is the port
            // used as the anchor.
            useFullUri = signature == "System.String System.Uri.get_OriginalString()";
        }

        // we might be tainting the full url or /api/get 
        public int FindStart(Uri uri, string target)
        {
            var start = FindUriStart(uri, target);

            // A match at the very end yields one past the length, for example "/app" in "/app"
            // gives 5 against a length of 4, so this reports no route.
            if (start > target.Length)
            {
                return -1;
            }

            return start;
        }


        /**
         * find start of uri segment
         */
        private int FindUriStart(Uri uri, string target)
        {
            var baseExtension = PathUtil.GetFileExtension(target);

            if (!string.IsNullOrEmpty(baseExtension))
            {
                if (WebMethodLabels(baseExtension))
                {
                    // Handler extensions are matched first so the route starts after the handler
                    // file, for example "/a/b.svc/get" gives 9.
                    var start1 = target.IndexOf(baseExtension, StringComparison.InvariantCulture);
                    if (start1 > -1)
                    {
                        // The extra 1 skips the separator that follows the match, so the result
                        // points at the first route character.
                        return start1 + baseExtension.Length + 1;
                    }

                    return -1;
                }
            }

            // A root application path would match the first slash, so the host or port is used
            // instead.
            if ("/" == appPath)
            {
                return Uri2Start(uri, target);
            }

            var start2 = target.IndexOf(appPath, StringComparison.InvariantCulture);
            if (start2 > -1)
            {
                return start2 + appPath.Length + 1;
            }

            return -1;
        }

        private int Uri2Start(Uri uri, string target)
        {
            if (useFullUri)
            {
                // Uri.Port holds the default port when none is written, so an address without an
                // explicit port finds no match.
                var port = $":{uri.Port}";
                var start1 = target.IndexOf(port, StringComparison.InvariantCulture);
                // A port at index 0 is rejected, since a full address always has a scheme before
                // it.
                if (start1 <= 0)
                {
                    return -1;
                }

                return start1 + port.Length + 1;
            }

            var host = uri.Host;
            var start2 = target.IndexOf(host, StringComparison.InvariantCulture);
            if (start2 > -1)
            {
                return start2 + host.Length + 1;
            }

            return -1;
        }

        private static bool WebMethodLabels(string extension)
        {
            switch (extension)
            {
                case ".aspx":
                case ".asmx":
                case ".svc":
                case ".ashx":
                    return true;
                default:
                    return false;
            }
        }
    }
}
