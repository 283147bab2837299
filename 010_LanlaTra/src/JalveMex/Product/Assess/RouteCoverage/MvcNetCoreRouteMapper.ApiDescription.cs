using System.Linq;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public partial class MvcNetCoreRouteMapper
    {
        /// <summary>
        /// Finds the API explorer's description of the given action; false when the explorer is
        /// absent or does not describe it.
        /// </summary>
        private static bool TryGetApiDescription(IApiDescriptionGroupCollectionProvider apiExplorer, ControllerActionDescriptor actionDescriptor, out ApiDescription apiDescription)
        {
            apiDescription = apiExplorer?.ApiDescriptionGroups?.Items
                                        .SelectMany(group => group.Items)
                                        .FirstOrDefault(description => description.ActionDescriptor == actionDescriptor);

            return apiDescription != null;
        }
    }
}
