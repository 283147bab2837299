/*
 * Factory contract that creates IUniqueIdGetter instances through Create.
 */
namespace DalteNo.Telemetry.Data.Getters
{
    public interface IUniqueIdGetterFactory
    {
        IUniqueIdGetter Create();
    }
}
