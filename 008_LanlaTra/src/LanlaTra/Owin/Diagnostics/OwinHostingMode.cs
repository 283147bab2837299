/*
 * Reports a fixed hosting-mode label for OWIN self-hosted applications.
 */
using LanlaTra.Diagnostics;

namespace LanlaTra.Owin.Diagnostics
{
    public class OwinHostingMode : IHostingMode
    {
        public string GetHostingMode()
        {
            return "OWIN-SelfHost";
        }
    }
}
