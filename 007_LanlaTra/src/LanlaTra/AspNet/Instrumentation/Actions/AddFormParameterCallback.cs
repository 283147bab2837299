/*
 * Records a form key/value pair on the current thread's request when an instrumented call passes
 * them in, but only while the request activity is marked as filling its form collection. The
 * protect.enable setting is read at construction and read again whenever a configuration change
 * lists that key. Dispose detaches the change handler; until then the configuration holds a
 * reference to this instance.
 */
using DalteNo.Configurations;
using DalteNo.Product.Protect;
using LanlaTra.Instrumentation;
using System;
using System.Linq;

namespace LanlaTra.AspNet.Instrumentation.Actions
{
    public class AddFormParameterCallback : IDataflowAction, IDisposable
    {
        public const string CallBackRuleName = "AddAspNetFormParameter";

        private readonly IConfiguration _configuration;
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Cached copy of protect.enable, refreshed only through ConfigureCallback.
        /// </summary>
        private bool _isProtectEnabled;

        public AddFormParameterCallback(IConfiguration configuration, IThreadDataContainer threadDataContainer)
        {
            _configuration = configuration;
            _threadDataContainer = threadDataContainer;
            configuration.ConfigChanged += OnConfigChanged;
            ConfigureCallback();
        }

        private void ConfigureCallback()
        {
            _isProtectEnabled = _configuration.GetBoolValue("protect.enable");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("protect.enable"))
            {
                ConfigureCallback();
            }
        }

        /// <summary>
        /// Expects ParamArray[0] to be the key and ParamArray[1] the value. A non-string, null or
        /// empty key, or a null value, is dropped without error. For example, ("name", "") is
        /// recorded, because only a null value is skipped.
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            // Blocking for protect - if enabled and we are within 1p code, return
            if (_isProtectEnabled && ProtectScopeHelper.IsInsideProtectEvent)
            {
                return;
            }

            var tcInject = _threadDataContainer.ThreadData;
            var request = tcInject.Request;
            var requestActivity = tcInject.RequestActivity;
            // Without both the request and its activity there is nowhere to store the pair.
            if (request == null || requestActivity == null)
            {
                return;
            }

            var key = context.ParamArray[0] as string;
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // only record parameters while the form collection is being filled
            if (!IsWithinFormFillingCollection(requestActivity))
            {
                return;
            }

            var value = context.ParamArray[1] as string;
            if (value != null)
            {
                request.AddParameters(key, value);
            }
        }

        private static bool IsWithinFormFillingCollection(LanlaTra.Model.Http.RequestActivity activity)
        {
            var isActivityBeingFilled =
                activity.TryGetSupplementalData(LanlaTra.Model.Http.SupplementalDataConstants.FillingFormCollection, out var paramAdditionPairScore);

            // The flag counts only when the supplemental data exists and equals exactly "1". Any
            // other stored value is treated as not filling.
            return isActivityBeingFilled && paramAdditionPairScore == "1";
        }

        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
