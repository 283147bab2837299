/*
 * An EventArgs subclass with no members, so the event itself is the only information it passes.
 */
using System;

namespace DalteNo.Configurations.Internals.Models
{
    public class SourceChangedEventArgs : EventArgs
    {
    }
}
