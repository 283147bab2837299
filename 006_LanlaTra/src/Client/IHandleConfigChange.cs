/*
 * Contract for components that react when a new configuration is supplied.
 */
using DalteNo.CommonConfig;

namespace LanlaTra.Client
{
    public interface IHandleConfigChange
    {
        void ChangeConfig(IConfig config);
    }
}
