using LanlaTra.Sensors.Model;
using System;

namespace LanlaTra.Protect.MethodEventHandlers
{
	public class FileUploadReturnsFileNameHandler : IProtectAfterEventHandler
	{
		private readonly IProtectManager _protectManager;
		private readonly IRequestContext _requestContext;

		public FileUploadReturnsFileNameHandler(IProtectManager protectManager, IRequestContext requestContext)
		{
			_protectManager = protectManager;
			_requestContext = requestContext;
		}

		/// <summary>
		/// Any file upload method that returns the file name(positive list) should be
		/// routed to this code
		/// </summary>
		/// <param name="thisObject"></param>
		/// <param name="parameters"></param>
		/// <param name="retObject"></param>
		public void HandleEvent(object thisObject, object[] parameters, object retObject)
		{
			if (_protectManager.ShouldIgnoreEvent())
			{
				return;
			}

			switch (retObject)
			{
				case string data:
					// It's possible for some implementations of GetFileName() FileName etc. to return
					// String.Empty. Protect doesn't need to do anything with that result
					if (string.IsNullOrEmpty(data))
					{
						return;
					}

					_protectManager.OnFileUploadResolved(_requestContext.Current, data);
					break;
			}
		}
	}
}
