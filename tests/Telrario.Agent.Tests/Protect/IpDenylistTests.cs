using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Product.Protect.IpAddress;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    /// <summary>
    /// The server's IP filters as IpDenylistHandler turns them into entries and matches a request's address.
    /// </summary>
    public class IpDenylistTests
    {
        [Fact]
        public void DeniedNetworkMatchesItsAddressesOnly()
        {
            var entry = IPUtil.ConvertToBlocklistEntry(new IPFilter { Id = 7, Name = "office", Uuid = "u-7", IP = "10.1.0.0/16" });

            Assert.True(entry.IsMask);
            Assert.True(IPUtil.IpAddressMatchesBlocklistEntry("10.1.2.3", entry));
            Assert.False(IPUtil.IpAddressMatchesBlocklistEntry("10.2.0.1", entry));
        }

        [Fact]
        public void DeniedSingleAddressMatchesExactly()
        {
            var entry = IPUtil.ConvertToBlocklistEntry(new IPFilter { Id = 8, Name = "one", Uuid = "u-8", IP = "2001:db8::1" });

            Assert.False(entry.IsMask);
            Assert.True(IPUtil.IpAddressMatchesBlocklistEntry("2001:db8::1", entry));
            Assert.False(IPUtil.IpAddressMatchesBlocklistEntry("2001:db8::2", entry));
        }

        [Fact]
        public void BadFilterGivesNoEntry()
        {
            Assert.Null(IPUtil.ConvertToBlocklistEntry(new IPFilter { Id = 9, IP = "10.0.0.0/40" }));
        }
    }
}
