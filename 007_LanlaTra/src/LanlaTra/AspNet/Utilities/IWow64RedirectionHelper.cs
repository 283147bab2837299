/*
 * Lets callers turn off WOW64 file system redirection until they dispose the returned object.
 */
using System;

namespace LanlaTra.AspNet.Utilities
{
    public interface IWow64RedirectionHelper
    {
        IDisposable SuppressRedirection();
    }
}
