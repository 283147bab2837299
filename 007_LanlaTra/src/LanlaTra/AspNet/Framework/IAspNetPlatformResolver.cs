using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Framework
{
    /// <summary>
    /// Names the platform (Web Forms, MVC, Web API, WCF ...) a request was mapped to.
    /// </summary>
    public interface IAspNetPlatformResolver
    {
        void DetermineAndSetPlatform(string handlerTypeName, object handler, RequestActivity activity);
    }
}
