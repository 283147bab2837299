using System.Net;
#if NETCOREAPP
using static System.Net.Dns;
#endif

namespace DalteNo.Wrappers
{
    public interface IDnsWrap
    {
        bool TryGetIpAddressForHost(string hostnameOrAddress, out IPAddress ipAddress);
    }
}
