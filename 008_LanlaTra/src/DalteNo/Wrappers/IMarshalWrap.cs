/*
 * Wrapper for reading the last Win32 error as an HRESULT and throwing for one.
 */
namespace DalteNo.Wrappers
{
    public interface IMarshalWrap
    {
        int GetHRForLastWin32Error();

        void ThrowExceptionForHR(int errorCode);
    }
}
