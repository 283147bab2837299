/*
 * Exposes the current request context, its setter and an analysis flag.
 */
namespace LanlaTra.Sensors.Model
{
    public interface IRequestContext
    {
        RequestContext Current { get; }

        void SetCurrent(RequestContext context);

        bool ShouldRequestBeAnalyzed { get; set; }
    }
}
