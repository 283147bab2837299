using System.Web;
using LanlaTra.Model;
using LanlaTra.Product.Protect;

namespace LanlaTra.AspNet.Framework.Pipeline.Listeners
{
    /// <summary>
    /// Told of the start and end of every analysed request.
    /// </summary>
    public interface IAspNetPipelineListener
    {
        void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo);
        void EndRequest(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response);
    }
}
