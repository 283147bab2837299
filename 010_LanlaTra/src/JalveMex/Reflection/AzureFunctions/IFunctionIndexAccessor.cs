/*
 * Object accessor over a function index that reads every method it holds as an IMethodInfoWrap
 * wrapper.
 */
using System.Collections.Generic;
using DalteNo.Wrappers;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.AzureFunctions
{
    public interface IFunctionIndexAccessor : IObjectAccessor
    {
        IEnumerable<IMethodInfoWrap> ReadAllMethods();
    }
}
