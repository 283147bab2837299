/*
 * Registers two callbacks with the delegate helper under the names HostThreadDelegate and
 * ChildThreadDelegate. Each callback forwards its single state object unchanged to the threading
 * manager inside an assess scope opened with true. Unlike the ASP.NET sensor plugin, Initialize
 * here has no unit-test guard.
 */
using System;
using DalteNo.Logs;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Product.Assess;
using NLog;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// Plugin which hold events meant for instrumenting threading.
    /// </summary>
    public class ThreadingPlugin : ISensorPlugin
    {
        private readonly IDelegateHelper _delegateHelper;
        private readonly IThreadingManager _threadingManager;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private static readonly ILogger Logger = NLogManager.CreateLogger("ThreadingPlugin");

        /// <summary>
        /// Contructor
        /// </summary>
        /// <param name="delegateHelper">Delegate helper used to insert events</param>
        /// <param name="threadingManager">Threading manager to handle callbacks</param>
        public ThreadingPlugin(IDelegateHelper delegateHelper,
                               IThreadingManager threadingManager,
                               IAssessScopeHelper assessScopeHelper)
        {
            _delegateHelper = delegateHelper;
            _threadingManager = threadingManager;
            _assessScopeHelper = assessScopeHelper;
        }

        /// <summary>
        /// Initalization of the plugin.  This is where we insert events.
        /// </summary>
        public void Initialize()
        {
            Logger.Trace(() => $"Initializing ThreadingPlugin");

            try
            {
                // Both callbacks are registered with false as the third argument, whereas the
                // ASP.NET sensor plugin passes true for its single-object callbacks.
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("HostThreadDelegate", HostThread_Callback, false);
                _delegateHelper.CreateAndPopulateSingleObjectDelegate("ChildThreadDelegate", ChildThread_Callback, false);
            }
            catch (InvalidCastException e)
            {
                // Logged and rethrown so the failure reaches the caller of Initialize; if the
                // second call fails, HostThreadDelegate stays registered.
                Logger.Error(e, "Could not set ASP.NET delegate fields.  Application will not be analyzed.");
                throw;
            }
            catch (NullReferenceException e)
            {
                Logger.Error(e, "Could not set ASP.NET delegate fields.  Application will not be analyzed.");
                throw;
            }
        }

        /// <summary>
        /// The object reaches HostThread exactly as received, with no type check here, and the
        /// scope is disposed even if the manager throws.
        /// </summary>
        private void HostThread_Callback(Object o)
        {
            using (_assessScopeHelper.StartScope(true))
            {
                _threadingManager.HostThread(o);
            }
        }

        /// <summary>
        /// Follows the same pattern as HostThread_Callback, but routes the object to ChildThread.
        /// </summary>
        private void ChildThread_Callback(Object o)
        {
            using (_assessScopeHelper.StartScope(true))
            {
                _threadingManager.ChildThread(o);
            }
        }
    }
}
