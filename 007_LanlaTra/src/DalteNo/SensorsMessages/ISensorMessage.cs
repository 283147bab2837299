namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// Marks a message the agent sends to the local companion (tray) service.
    /// </summary>
    public interface ISensorMessage
    {
    }
}
