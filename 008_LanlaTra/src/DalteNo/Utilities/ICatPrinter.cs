namespace DalteNo.Utilities
{
    /// <summary>
    /// Interface for printing the Sensors OS Info
    /// </summary>
    /// <remarks>
    /// This interface and its implementation allow us to print the relevant information
    /// to the console from anywhere but still abstract out whether it is printed to
    /// console in .NET Core or Console on .NET Framework or test console. The test
    /// console can be removed from the constructor for the ColorConsoleCatPrinter and
    /// it doesn't have to be defined in CatPrinterFactory
    /// </remarks>
    public interface ICatPrinter
    {
        /// <summary>
        /// Display the result of OsCat() in case of success
        /// </summary>
        void DisplaySuccess();

        /// <summary>
        /// Display the result of OsCat() in case of failure
        /// </summary>
        void DisplayFailure();
    }
}
