using System;

namespace DalteNo.Wrappers
{
    public interface IDateTime
    {
        DateTime Now { get; }
    }
}
