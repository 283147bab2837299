using System.Web;
using LanlaTra.Model;
using LanlaTra.Product.Protect;

namespace LanlaTra.AspNet.Framework.Pipeline.Listeners
{
    /// <summary>
    /// Hands the start and end of a request to every pipeline listener.
    /// </summary>
    public interface IPipelineListenerCollection
    {
        void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo);
        void EndRequest(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response);
    }
}
