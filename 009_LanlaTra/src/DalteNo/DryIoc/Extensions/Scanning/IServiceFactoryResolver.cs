/*
 * Try-pattern lookup of a DryIoc Factory for a service Request.
 */
using DryIoc;

namespace DalteNo.DryIoc.Extensions.Scanning
{
    public interface IServiceFactoryResolver
    {
        bool TryResolveServiceFactory(Request serviceRequest, out Factory serviceFactory);
    }
}
