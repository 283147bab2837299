/*
 * Returns the argument list of a ProcessStartInfo as a collection of strings, behind an interface
 * that can be replaced.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    public interface IProcessStartInfoHelper
    {
        ICollection<string> GetArgumentList(ProcessStartInfo processStartInfo);
    }
}
