/*
 * Declares a single current-time property so the clock is read through an interface.
 */
using System;

namespace DalteNo.IO
{
    public interface IDateTime
    {
        DateTime Now { get; }
    }
}
