/*
 * Event arguments with no data beyond what EventArgs carries.
 */
using System;

namespace DalteNo.Configurations.Internals.Models
{
    public class SourceChangedEventArgs : EventArgs
    {
    }
}
