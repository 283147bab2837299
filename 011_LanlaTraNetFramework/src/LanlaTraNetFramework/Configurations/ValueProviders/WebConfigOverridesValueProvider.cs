/*
 * Answers configuration requests for a fixed set of application, assess and inventory keys by
 * reading override values from a WebConfigOverridesValueSource; every other key gets NotFound
 * without touching the source. For a listed key, the request's Telrario-dialect key translations
 * are tried first, then its Legacy-dialect ones, and the first translation whose value is
 * non-empty produces the response.
 */
using System.Linq;
using DalteNo.Configurations.Models;
using DalteNo.Configurations.ValueProviders;
using LanlaTraNetFramework.Configurations.ValueSources;

namespace LanlaTraNetFramework.Configurations.ValueProviders
{
    public class WebConfigOverridesValueProvider : ValueProvider
    {
        private readonly WebConfigOverridesValueSource _source;

        public override int Order => 20;
        public override string FriendlyName => "netframework-app-config";

        public WebConfigOverridesValueProvider(WebConfigOverridesValueSource source) : base(source)
        {
            _source = source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            return request.OriginalKey switch
            {
                "application.code"    => HandleRequestImpl(request),
                "application.group"   => HandleRequestImpl(request),
                "application.name"    => HandleRequestImpl(request),
                "application.tags"    => HandleRequestImpl(request),
                "application.version" => HandleRequestImpl(request),
                "assess.tags"         => HandleRequestImpl(request),
                "inventory.tags"      => HandleRequestImpl(request),
                _                     => NotFound()
            };
        }

        private ConfigurationResponse HandleRequestImpl(ConfigurationRequest request)
        {
            // Concat keeps the dialect order, so a Legacy name such as Telrario.AppName for
            // application.name is read only when no Telrario-dialect key gave a value.
            foreach (var td in request.GetDialect(KeyDialect.Telrario)
                                      .Concat(request.GetDialect(KeyDialect.Legacy)))
            {
                if (_source.TryGetValue(td.Key, out var value))
                {
                    // Passing td lets the response carry the key that actually matched.
                    return Handled(value, td);
                }
            }
            return NotFound();
        }
    }
}
