using System;

namespace DalteNo
{
    /// <summary>
    /// Mark a method as something that we want to PreJIT at runtime.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PreJitAttribute : Attribute
    {

    }
}
