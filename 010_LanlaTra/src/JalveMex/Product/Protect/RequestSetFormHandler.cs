/*
 * On entry to the hooked method, reads the first argument as a form collection. Each field is
 * copied into the current thread's request data, and the fields are also gathered as name and
 * value-list pairs. The pairs are passed to the protect manager only when the form had at least
 * one field.
 */
using System.Collections.Generic;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using Microsoft.AspNetCore.Http;
using NLog;
using LogManager = DalteNo.Logs.NLogManager;

namespace JalveMex.Product.Protect
{
    /// <summary>
    /// Processes the request GetForm call for setting request input
    /// </summary>
    public class RequestSetFormHandler : IMethodEnter
    {
        private static readonly ILogger Logger = LogManager.CreateLogger(nameof(RequestSetFormHandler));
        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// given class loader for injection
        /// </summary>
        /// <param name="protectManager">Protect manager instance (for injection)</param>
        /// <param name="threadDataContainer">Thread Data Container instance (for injection)</param>
        /// <returns>Instance containing captured method state</returns>
        public RequestSetFormHandler(IProtectManager protectManager, IThreadDataContainer threadDataContainer)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Callback for method entry.
        /// </summary>
        /// <param name="context"></param>
        public void Enter(ref DataflowContext context)
        {
            // Guards against a null or empty argument array before the first element is read.
            if (context.ParamArray == null || context.ParamArray.Length < 1) return;

            // Any first argument that is not an IFormCollection, including null, ends processing
            // silently.
            if (!(context.ParamArray[0] is IFormCollection formCollection)) return;

            // Captured once and reused for every field and for the final ProtectInfo, which is
            // created from it even when it is null.
            var threadData = _threadDataContainer.ThreadData;
            var formParameters = new List<(string field, IList<string> values)>();
            foreach (var formParam in formCollection)
            {
                if (_threadDataContainer.ThreadData != null)
                {
                    Logger.Trace(() => $"{nameof(Enter)} adding request parameter: {formParam.Key} / {formParam.Value}");
                    // The explicit string cast joins multiple values with commas, so a field
                    // holding "a" and "b" is stored as "a,b".
                    threadData.Request?.AddParameters(formParam.Key, (string)formParam.Value);
                }

                // The StringValues is kept as an IList<string>, so the protect manager sees each
                // value separately rather than the joined string.
                formParameters.Add((formParam.Key, formParam.Value));
            }

            if (formParameters.Count > 0)
            {
                // Called once per form with all fields together, not once per field.
                _protectManager.OnParametersResolved(ProtectInfo.Create(threadData), formParameters);
            }
        }
    }
}
