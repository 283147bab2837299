/*
 * Reports a file name, taken from the single string argument of a hooked call, to the protect
 * manager as a resolved file upload, tagged with the current thread's data.
 */
using System;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace JalveMex.Product.Protect
{
    public class ContentDispositionSetFileNameHandler : IMethodEnter
    {
        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;

        public ContentDispositionSetFileNameHandler(IProtectManager protectManager, IThreadDataContainer threadDataContainer)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
        }

        public void Enter(ref DataflowContext context)
        {
            var paramArray = context.ParamArray;
            // Only a call with exactly one string argument goes on; for example a parameter array
            // of ["a.txt"] passes, while an empty array, two arguments or a non-string argument
            // return without reporting.
            if (!(paramArray is object[] methodparams) || (methodparams.Length != 1) || !(methodparams[0] is string fileName))
            {
                return;
            }

            // An empty name is dropped here; a null one already failed the pattern test above.
            if (String.IsNullOrEmpty(fileName))
            {
                return;
            }

            _protectManager.OnFileUploadsResolved(ProtectInfo.Create(_threadDataContainer.ThreadData), new[] { fileName });
        }
    }
}
