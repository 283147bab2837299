/*
 * Callback type that takes one untyped state object and returns nothing.
 */
using System;

namespace LanlaTra.Sensors.Utilities
{
    public delegate void ProfilerDelegate(Object state);
}
