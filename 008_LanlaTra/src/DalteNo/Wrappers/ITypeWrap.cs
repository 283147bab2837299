/*
 * Type wrapper exposing the wrapped Type plus its name, full name, namespace and text.
 */
using System;

namespace DalteNo.Wrappers
{
    public interface ITypeWrap
    {
        Type Instance { get; }
        string Name { get; }
        string FullName { get; }
        string Namespace { get; }
        string ToString();
    }
}
