/*
 * Event arguments that carry no data beyond those of EventArgs.
 */
using System;

namespace DalteNo.Configurations.Models
{
    public class SourceChangedEventArgs : EventArgs
    {
        public SourceChangedEventArgs() {}
    }
}
