/*
 * Event data holding an optional text reason, which may be null.
 */
using System;

namespace DalteNo;

public class DisableAgentEventArgs : EventArgs
{
  public string? Reason { get; init; }
}
