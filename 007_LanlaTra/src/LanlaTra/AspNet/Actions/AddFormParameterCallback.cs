/*
 * Copies a form parameter key/value pair from an intercepted call into the current request's
 * recorded parameters, but only while the request's supplemental data marks a form collection as
 * being filled. The "protect.enable" setting is read at construction and re-read through the
 * ConfigChanged subscription, which Dispose removes. Execute returns early when that setting is on
 * and the call is inside a protect event. It also returns early when there is no current request,
 * or when the first argument is not a non-empty string.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using DalteNo.Product.Protect;

namespace LanlaTra.AspNet.Actions
{
    public class AddFormParameterCallback : IDataFlowAction, IDisposable
    {
        private readonly IConfiguration                   _configuration;
        private readonly IRequestContext                  _requestContext;
        private          bool                             _isProtectEnabled;

        public const string CallBackRuleName = "AddAspNetFormParameter";

        public AddFormParameterCallback(IConfiguration configuration, IRequestContext requestContext)
        {
            _configuration = configuration;
            _requestContext = requestContext;
            // Subscribing before the first read means a change that arrives in between still
            // causes a re-read instead of leaving a stale value.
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

        public void Execute(ref DataFlowContext context)
        {
            // The protect scope flag is only consulted when protect is enabled, because of
            // short-circuit evaluation.
            if (_isProtectEnabled && ProtectScopeHelper.IsInsideProtectEvent)
            {
                return;
            }

            var request = _requestContext.Current;
            if (request == null)
            {
                return;
            }

            // The hook is expected to supply at least two arguments; a shorter array throws here
            // or at index 1. A null, non-string or "" key is ignored.
            if (context.ParamArray[0] is not string formParameterKey || string.IsNullOrEmpty(formParameterKey))
            {
                return;
            }

            if (!IsWithinFormFillingCollection(request))
            {
                return;
            }
            
            // A null value fails the type pattern, so a valid key with a null value adds nothing.
            if (context.ParamArray[1] is string formParameterValue)
            {
                request.AddParameters(formParameterKey, formParameterValue);
            }
        }

        private static bool IsWithinFormFillingCollection(RequestData request)
        {
            // A missing flag counts as not filling; a present entry is cast directly, so it must
            // hold a bool.
            if (!request.SupplementalData.TryGetValue("IsFillingFormCollection", out var isFormFillingCollection))
            {
                return false;
            }

            return (bool)isFormFillingCollection;
        }
        
        public void Dispose()
        {
            // After this, configuration changes no longer update the cached flag.
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
