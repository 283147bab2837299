/*
 * Declares a check against an HttpContextBase that returns whether OWIN System.Web support is
 * loaded.
 */
using System.Web;

namespace LanlaTra.AspNet.Utilities
{
    public interface IOwinSystemWebDetector
    {
        bool IsOwinSystemWebLoaded(HttpContextBase context);
    }
}
