namespace DalteNo.Model
{
    /// <summary>
    /// ArchiveApplication asks for the application to be archived; IsArchived reports the result.
    /// </summary>
    public interface IAppArchivedHandler
    {
        /// <summary>
        /// determines if the application has been marked as archived
        /// </summary>
        bool IsArchived { get; }

        /// <summary>
        /// tells the sensors object to archive it's corresponding application
        /// </summary>
        void ArchiveApplication();
    }
}
