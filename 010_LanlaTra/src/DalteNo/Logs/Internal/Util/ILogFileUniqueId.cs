namespace DalteNo.Logs.Internal.Util
{
    /// <summary>
    /// Writes a number as the short text used in log file names and reads it back.
    /// </summary>
    public interface ILogFileUniqueId
    {
        string Encode(long input);

        long Decode(string input);
    }
}
