/*
 * Declares a source of controller Type objects as an enumerable sequence.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
    public interface IMvcControllerSelector
    {
        IEnumerable<Type> GetControllerTypes();
    }
}
