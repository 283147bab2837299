/*
 * Puts the current input into one of two stable groups: the provider's string is MD5-hashed, the
 * first eight hash bytes become HashValue, and IsEnabled is set when that value modulo 100 is
 * below 50.
 */
namespace DalteNo.Product.Protect
{
    public class AgentLibExperiment :IAgentLibExperiment
    {
        private readonly IHashDataProvider _hashDataProvider;

        public ulong HashValue { get; }

        public bool IsEnabled { get;  }

        public AgentLibExperiment(IHashDataProvider hashDataProvider)
        {
            _hashDataProvider = hashDataProvider;
            HashValue = DetermineHashValue();

            // For example, a HashValue of 1234 gives 34 and enables the experiment, while 1299
            // gives 99 and does not.
            ulong toPercent = HashValue % 100UL;
            IsEnabled = toPercent < 50UL;
        }

        private ulong DetermineHashValue()
        {
            string providerData = _hashDataProvider.GetHashData();
            byte[] rawData = System.Text.Encoding.Unicode.GetBytes(providerData);

            var md5 = System.Security.Cryptography.MD5.Create();
            byte[] hashCode= md5.ComputeHash(rawData);

            return (ulong)System.BitConverter.ToInt64(hashCode, 0);
        }
    }
}
