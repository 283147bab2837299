/*
 * Classifies an ASP.NET Core request as a static file request or not.
 */
using Microsoft.AspNetCore.Http;

namespace JalveMex.Framework.StaticFile
{
    public interface ITelrarioStaticFileHandler
    {
        bool IsStaticFile(HttpRequest request);
    }
}
