using System;

namespace DalteNo.Utilities
{
    public static class ObfuscationUtil
    {
        /// <summary>
        /// Builds the key by joining the prefix, the setting name chosen by GetRandomizer, then
        /// "999", "567" (617 - 50) and "1234" (1122 + 112), so keyRandomizer 13 puts the case 3
        /// name between the prefix and "9995671234".
        /// </summary>
        public static String CreateKey(int keyRandomizer)
        {
            return "<key-prefix>" + GetRandomizer(keyRandomizer) + 999.ToString() + (617 - 50).ToString() + (1122 + 112).ToString();
        }

        /// <summary>
        /// Picks one of ten setting names by the last decimal digit of keyRandomizer, so 6 and 16
        /// both give "api.api_key".
        /// </summary>
        public static String GetRandomizer(int keyRandomizer)
        {
            switch (keyRandomizer % 10)
            {
                case 0:
                    return "agent.auto_update.enable";
                case 1:
                    return "server.name";
                case 2:
                    return "agent.analyze_files_on_startup";
                case 3:
                    return "agent.logger.level";
                case 4:
                    return "agent.dotnet.app_pool_blacklist";
                case 5:
                    return "agent.dotnet.app_pool_whitelist";
                case 6:
                    return "api.api_key";
                case 7:
                    return "api.proxy.auth_type";
                case 8:
                    return "api.service_key";
                case 9:
                    return "api.url";
                // Reached only for negative input, because the C# remainder keeps the sign of the
                // dividend: -3 % 10 is -3.
                default:
                    return "enable";
            }
        }

        /// ******************************* ZERO USED PRIVATE VARIABLES *******************************

        private static int lowValue = 98;
        private static int highValue = 111;
        private static int combinedValue = highValue - lowValue + 90;
    }
}
