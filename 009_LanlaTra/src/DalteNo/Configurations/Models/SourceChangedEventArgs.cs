/*
 * Empty event data: handlers learn only that the event was raised.
 */
using System;

namespace DalteNo.Configurations.Models
{
    public class SourceChangedEventArgs : EventArgs
    {
    }
}
