/*
 * Contract implemented by AppArchivedHandler for querying and entering the archived state.
 */
using DalteNo.TeamServerMessages;

namespace DalteNo.Model
{
    public interface IAppArchivedHandler
    {
        bool IsArchived { get; }

        void ArchiveApplication();
    }
}
