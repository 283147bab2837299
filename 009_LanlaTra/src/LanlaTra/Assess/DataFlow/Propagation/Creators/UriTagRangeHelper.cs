/*
 * Finds where the meaningful part of a request URL string begins, so tags can be limited to what
 * follows. It skips past a recognised page or handler extension when one is present, otherwise
 * past the application path, or past the host or port when the application sits at the root.
 */
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;

namespace LanlaTra.Assess.DataFlow.Propagation.Creators
{
	public class UriTagRangeHelper
	{
		private readonly string applicationPath;
		private readonly bool isOriginalRequest;

		public UriTagRangeHelper(string appPath, string signature)
		{
			this.applicationPath = appPath;
			this.isOriginalRequest = signature == "System.String System.Uri.get_OriginalString()";
		}

		public int FindStart(System.Uri uri, string target)
		{
			var methodToCallTarget = this.GetHeuristicStartOfCurtailedString(uri, target);
			// A -1 from the heuristic also passes this check and is returned unchanged.
			if (methodToCallTarget <= target.Length)
			{
				return methodToCallTarget;
			}

			return -1;
		}


		private int GetHeuristicStartOfCurtailedString(System.Uri uri, string request)
		{
			string ext = PathUtil.GetFileExtension(request);
			if (string.IsNullOrEmpty(ext) || IdentifyExtensionCommonlyUsedInUrlPath(ext) == false)
			{
				if (this.applicationPath == "/")
				{
					return this.FindStartForSimpleCurtailment(uri, request);
				}

				// in request calculate the length to snip from the request
				var appPathIndex = request.IndexOf(this.applicationPath, System.StringComparison.InvariantCulture);
				if (appPathIndex > -1)
				{
					// The extra 1 steps over the character after the path, e.g. a path of length 4
					// found at index 10 gives 15.
					return appPathIndex + this.applicationPath.Length + 1;
				}
				return -1;
			}

			var newStart = request.IndexOf(ext, System.StringComparison.InvariantCulture);
			if (newStart > -1)
			{
				// Likewise skips one character past the extension, such as a slash or query mark:
				// a five-character extension at index 20 gives 26.
				return newStart + ext.Length + 1;
			}

			return -1;
		}

		private int FindStartForSimpleCurtailment(System.Uri uri, string request)
		{
			if (this.isOriginalRequest)
			{
				// assume a port was defined: http://localhost:13337/requested
				// Only a matching Host:Port can follow

				int urlStart;
				// For the original string the colon plus port marks the end of the authority; a
				// match at index 0 is not accepted.
				string hostMatch = ":" + uri.Port;

				urlStart = request.IndexOf(hostMatch, System.StringComparison.InvariantCulture);
				if (urlStart > 0)
				{
					return urlStart + hostMatch.Length + 1;
				}
			}
			else
			{
				// Other getters search for the host instead; a four-character host found at index
				// 7 gives a start of 12.
				int urlStart = request.IndexOf(uri.Host, System.StringComparison.InvariantCulture);
				if (urlStart > -1)
				{
					return urlStart + uri.Host.Length + 1;
				}
			}

			return -1;
		}

		private static bool IdentifyExtensionCommonlyUsedInUrlPath(string ext)
		{
			return ext == ".aspx" || ext ==".ashx" || ext == ".asmx" || ext == ".svc";
		}
	}
}
