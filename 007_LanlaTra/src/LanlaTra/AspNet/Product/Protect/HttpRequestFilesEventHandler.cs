/*
 * Runs after a hooked method returns and reads its return value. When that value is a non-empty
 * HttpFileCollection, it gathers the uploaded file names and hands them to the protect manager,
 * together with a ProtectInfo built from the current thread's data.
 */
using System.Collections.Generic;
using System.Web;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using NLog;
using LanlaTra.AspNet.Framework;
using DalteNo.Logs;

namespace LanlaTra.AspNet.Product.Protect
{
	public class HttpRequestFilesEventHandler : IProtectAfterEventHandler
	{
		private static readonly ILogger Logger  = NLogManager.CreateLogger("HttpRequestFilesEventHandler");	
		private readonly IProtectManager _protectManager;
		private readonly IThreadDataContainer _threadDataContainer;

		public HttpRequestFilesEventHandler(IProtectManager protectManager, IThreadDataContainer threadDataContainer)
		{
			_protectManager = protectManager;
			_threadDataContainer = threadDataContainer;
		}

		public void HandleEvent(object thisObject, object[] parameters, object retObject)
		{ 
			// Any other return type, a null return or an empty collection ends the call without
			// notifying the protect manager.
			if (retObject is HttpFileCollection files && files.Count > 0)
			{
				// Retrieve filenames
				var fileNames = new List<string>();
				for (var i = 0; i < files.Count; i++)
				{
					var file = files[i];
					// Null entries are skipped, so the name list can be shorter than files.Count.
					// It can even be empty while the collection isn't, and the manager is still
					// called in that case.
					if (file == null)
					{
						continue;
					}
					
					fileNames.Add(file.FileName);
					Logger.Trace(()=>$"File upload detected with fileName:'{file.FileName}' contentLength:{file.ContentLength}");
				}

				// A single call reports every name at once, after the loop has finished.
				_protectManager.OnFileUploadsResolved(
					ProtectInfo.Create(_threadDataContainer.ThreadData),
					fileNames
				);
			}
		}
	}
}
