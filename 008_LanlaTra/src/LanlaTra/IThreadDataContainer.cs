/*
 * Holds one settable IThreadData, with a method that clears it.
 */
namespace LanlaTra
{
    public interface IThreadDataContainer
    {
        IThreadData ThreadData { get; set; }
        void ClearThreadData();
    }
}
