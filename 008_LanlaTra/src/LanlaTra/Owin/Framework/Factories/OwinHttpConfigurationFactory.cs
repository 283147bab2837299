/*
 * Turns an object that is either a Web API HttpConfiguration or an HttpServer into an
 * HttpConfigurationAccessor, matching on the runtime type's full name rather than on a referenced
 * type.
 */
using EvraRel.Reflection;

namespace LanlaTra.Owin.Framework.Factories
{
    public class OwinHttpConfigurationFactory
    {
        /// <summary>
        /// Tries to get the Web API HttpConfiguration from an HttpServer or HttpConfiguration instance
        /// </summary>
        public bool TryCreate(object httpServerOrConfiguration, out HttpConfigurationAccessor httpConfigurationAccessor)
        {
            httpConfigurationAccessor = null;

            // The match is on the exact full name, so subclasses of either type, or any other
            // type, leave the accessor null and the method returns false.
            switch (httpServerOrConfiguration.GetType().FullName)
            {
                case "System.Web.Http.HttpConfiguration":
                    httpConfigurationAccessor = new HttpConfigurationAccessor(httpServerOrConfiguration);
                    break;
                case "System.Web.Http.HttpServer":
                    var httpServerAccessor = new HttpServerAccessor(httpServerOrConfiguration);
                    // An HttpServer whose accessor failed to bind yields no configuration, so the
                    // method reports false.
                    if (httpServerAccessor.IsFullyBound == false)
                    {
                        break;
                    }

                    httpConfigurationAccessor = httpServerAccessor.Configuration;
                    break;
            }
            
            return httpConfigurationAccessor != null && httpConfigurationAccessor.IsFullyBound;
        }
    }
}
