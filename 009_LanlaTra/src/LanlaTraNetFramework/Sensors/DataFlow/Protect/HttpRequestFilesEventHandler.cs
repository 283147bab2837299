/*
 * Runs after a hooked method returns an HttpFileCollection and reports the name of each uploaded
 * file to the protect manager for the current request.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.Model;
using NLog;
using static LanlaTraNetFramework.SensorsGlobals;

namespace LanlaTraNetFramework.Sensors.DataFlow.Protect
{
	/// <summary>
	/// Register the uploaded file.
	/// </summary>
	public class HttpRequestFilesEventHandler : IProtectAfterEventHandler
	{
		private readonly IProtectManager protectManager;
		private readonly IRequestContext requestContext;

		public HttpRequestFilesEventHandler(IProtectManager protectManager, IRequestContext requestContext)
		{
			this.protectManager = protectManager;
			this.requestContext = requestContext;
		}

		public void HandleEvent(object thisObject, object[] parameters, object retObject)
		{
			// Any other return type, or null, gives a null here and ends the handler.
			var files = retObject as System.Web.HttpFileCollection;

			// give up early if there's nothing to do
			if (files == null || files.Count == 0)
			{
				return;
			}

			for (int i = 0; i < files.Count; i++)
			{
				Logging.LogVerbose(new LogMessageGenerator(() => $"File upload detected {i} - fileName {files[i].FileName} [{files[i].ContentLength}]"));

				// One report per file, in collection order, always against the request that is
				// current at that moment.
				protectManager.OnFileUploadResolved(requestContext.Current, files[i].FileName);
			}
		}
	}
}
