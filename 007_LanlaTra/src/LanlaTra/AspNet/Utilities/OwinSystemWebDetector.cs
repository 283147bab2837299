using System;
using System.Web;

namespace LanlaTra.AspNet.Utilities
{
    /// <summary>
    /// Class to detect is Owin System Web Module is loaded
    /// </summary>
    public class OwinSystemWebDetector : IOwinSystemWebDetector
    {
        /// <summary>
        /// Method for detect if OwinSystemWebModule is loaded
        /// </summary>
        /// <param name="context">Http Context</param>
        /// <returns>True is is loaded, false if is not</returns>
        public bool IsOwinSystemWebLoaded(HttpContextBase context)
        {
            // Modules are matched by registration key prefix, so any version of the module's
            // assembly still matches.
            var allModules = context.ApplicationInstance.Modules.AllKeys;

            for (int i = 0; i < allModules.Length; i++)
            {
                // StartsWith with no comparison argument is culture-sensitive.
                if (allModules[i].StartsWith(
                    "__DynamicModule_Microsoft.Owin.Host.SystemWeb.OwinHttpModule, Microsoft.Owin.Host.SystemWeb"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
