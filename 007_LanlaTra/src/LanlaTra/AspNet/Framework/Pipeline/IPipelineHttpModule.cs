using System.Web;

namespace LanlaTra.AspNet.Framework.Pipeline
{
    /// <summary>
    /// What the agent does at the ASP.NET pipeline's events; the key ties the threads of one request together.
    /// </summary>
    public interface IPipelineHttpModule
    {
        void BeginRequest(object key, HttpContextBase httpContext);
        void RequestMapped(object handler);
        void EndRequest(object key, HttpContextBase httpContext);
    }
}
