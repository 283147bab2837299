using System;

namespace DalteNo.Autofac
{
    /// <summary>
    /// This attribute is used to indicate that a class should not participate in auto-registration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DoNotAutoRegisterAttribute : Attribute
    {
    }
}
