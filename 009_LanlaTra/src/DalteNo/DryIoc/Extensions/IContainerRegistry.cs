/*
 * Hook through which a module registers its services on a DryIoc registrator.
 */
using DryIoc;

namespace DalteNo.DryIoc.Extensions
{
    public interface IContainerRegistry
    {
        void Register(IRegistrator container);
    }
}
