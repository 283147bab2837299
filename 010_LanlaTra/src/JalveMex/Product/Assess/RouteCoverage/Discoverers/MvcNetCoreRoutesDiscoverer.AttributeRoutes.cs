using System.Collections.Generic;
using System.Linq;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    public partial class MvcNetCoreRoutesDiscoverer
    {
        private IEnumerable<DiscoveredRouteItem> GetAttributeRoutedControllerRoutes(DefaultActionDescriptorCollectionProviderAccessor actionProvider,
            IApiDescriptionGroupCollectionProvider apiExplorer)
        {
            // Only attribute-routed actions are taken here; conventionally routed actions have a
            // null AttributeRouteInfo and are skipped.
            return actionProvider.Collection.Items
                                 .OfType<ControllerActionDescriptor>()
                                 .Where(i => i.AttributeRouteInfo != null)
                                 .Select(i => _descriptionToRouteMapper.MapActionDescriptorToAttributeRoute(i, apiExplorer));
        }
    }
}
