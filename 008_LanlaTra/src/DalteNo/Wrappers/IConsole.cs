namespace DalteNo.Wrappers
{
    /// <summary>
    /// Abstract out the user interface for retrieving input from the user
    /// </summary>
    public interface IConsole
    {
        /// <summary>
        /// Use this API to write a line sent from our application.
        /// </summary>
        /// <param name="str">Message to Write</param>
        void WriteLine(string str);
    }
}
