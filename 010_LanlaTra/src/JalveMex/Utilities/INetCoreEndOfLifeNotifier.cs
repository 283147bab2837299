namespace JalveMex.Utilities
{
    /// <summary>
    /// Checks if the current runtime instace is a .NET Core version that
    /// is EOL, and, if so, it prints out the corresponding error notification.
    /// </summary>
    public interface INetCoreEndOfLifeNotifier
    {
        /// <summary>
        /// Checks if the current runtime instance is a .NET Core version that
        /// is EOL. If so, it prints out the corresponding error notification.
        /// </summary>
        void WriteVersionNotification();
    }
}
