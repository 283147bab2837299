/*
 * After an instrumented method returns, reports its string return value to the protect manager as
 * an uploaded file path, unless the manager says to ignore the event.
 */
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    public class FileUploadReturnsFileNameHandler : IProtectAfterEventHandler
    {
        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;

        public FileUploadReturnsFileNameHandler(IProtectManager protectManager, IThreadDataContainer threadDataContainer)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            if (_protectManager.ShouldIgnoreEvent())
            {
                return;
            }

            // A non-string or empty return value means there is no path, so nothing is reported.
            if (!(retObject is string path) || string.IsNullOrEmpty(path))
            {
                return;
            }

            _protectManager.OnFileUploadsResolved(ProtectInfo.Create(_threadDataContainer.ThreadData), new[] { path });
        }
    }
}
