/*
 * Registers two callbacks with the delegate helper under the names HostThreadDelegate and
 * ChildThreadDelegate, so that other code can look them up by name and invoke them. Each callback
 * opens an entry-point assess scope, passes its single object argument to the threading manager's
 * HostThread or ChildThread, and disposes the scope when that call returns. Initialize has to run
 * first, or neither callback can be reached through those names. If registration fails with a cast
 * or null-reference error, Initialize logs it and rethrows.
 */
using System;
using LanlaTra.Instrumentation;

using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Product.Assess;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.AspNet.Threading
{
    public class ThreadingPlugin : ISensorPlugin
    {
        private readonly IDelegateHelper _delegateHelper;
        private static readonly ILogger Logger = NLogManager.CreateLogger("ThreadingPlugin");
        private readonly IThreadingManager _threadingManager;
        private readonly IAssessScopeHelper _assessScopeHelper;

        public ThreadingPlugin(IDelegateHelper delegateHelper, IThreadingManager threadingManager,
                               IAssessScopeHelper assessScopeHelper)
        {
            _delegateHelper = delegateHelper;
            _threadingManager = threadingManager;
            _assessScopeHelper = assessScopeHelper;
        }

        public void Initialize()
        {
            Logger.Trace(() => "Initializing ThreadingPlugin");

            try
            {
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("HostThreadDelegate", new SingleObjectDelegate(HostThread_Callback), false);
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("ChildThreadDelegate", new SingleObjectDelegate(ChildThread_Callback), false);
            }
            catch (InvalidCastException ex)
            {
                Logger.Error(ex, "Could not set ASP.NET delegate fields.  Application will not be analyzed.");
                // A bare throw keeps the original stack trace, and exception types other than
                // these two are not caught here.
                throw;
            }
            catch (NullReferenceException ex)
            {
                Logger.Error(ex, "Could not set ASP.NET delegate fields.  Application will not be analyzed.");
                throw;
            }
        }

        private void HostThread_Callback(object o)
        {
            // The using block disposes the scope even when HostThread throws; ChildThread_Callback
            // works the same way.
            using (var _ = _assessScopeHelper.StartScope(isEntryPoint: true))
            {
                _threadingManager.HostThread(o);
            }
        }

        private void ChildThread_Callback(object o)
        {
            using (var _ = _assessScopeHelper.StartScope(isEntryPoint: true))
            {
                _threadingManager.ChildThread(o);
            }
        }
    }
}
