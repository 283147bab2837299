/*
 * Carries the build context to PostStartup handlers such as MiddlewareRouteMapper.
 */
using JalveMex.Framework;

namespace JalveMex
{
    public class PostStartupEventArgs
    {
        public IApplicationBuildContext BuildContext { get; set; }
    }
}
