/*
 * Wraps an object that is either a Web API HttpConfiguration or an HttpServer in an
 * HttpConfigurationAccessor, picking the path by the runtime type's full name. A server yields its
 * own configuration accessor only once the server accessor is fully bound.
 */
using LanlaTra.Owin.Reflection;

namespace LanlaTra.Owin.Factories
{
    public class OwinHttpConfigurationFactory
    {
        public bool TryCreate(object httpServerOrConfiguration, out HttpConfigurationAccessor httpConfigurationAccessor)
        {
            httpConfigurationAccessor = null;

            switch (httpServerOrConfiguration.GetType().FullName)
            {
                case "System.Web.Http.HttpConfiguration":
                    httpConfigurationAccessor = new HttpConfigurationAccessor(httpServerOrConfiguration);
                    break;
                case "System.Web.Http.HttpServer":
                    var server = new HttpServerAccessor(httpServerOrConfiguration);
                    if (server.IsFullyBound)
                    {
                        httpConfigurationAccessor = server.Configuration;
                    }
                    break;
            }

            // Any other type leaves the accessor null, so this returns false. Success also needs
            // the configuration accessor itself to be fully bound.
            return httpConfigurationAccessor != null && httpConfigurationAccessor.IsFullyBound;
        }
    }
}
