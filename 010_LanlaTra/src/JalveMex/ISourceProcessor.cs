/*
 * Contract for adding sources taken from an incoming HTTP request.
 */
using Microsoft.AspNetCore.Http;

namespace JalveMex
{
    public interface ISourceProcessor
    {
        void AddSources(HttpRequest httpRequest);
    }
}
