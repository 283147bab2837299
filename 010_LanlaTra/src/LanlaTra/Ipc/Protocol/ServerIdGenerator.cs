/*
 * Builds and parses server ids of the form prefix-pid-random, such as "agent-1234-" followed by 8
 * hex digits. Subclasses can change the prefix by overriding GetPrefix. TryParse depends on the
 * prefix holding no separator, and Generate enforces this before it builds an id.
 */
namespace LanlaTra.Ipc.Protocol
{
    using System;
    using System.Diagnostics;
    using System.Text;

    /// <inheritdoc />
    public class ServerIdGenerator : IServerIdGenerator
    {
        private const char Separator = '-';

        /// <inheritdoc />
        public virtual string Generate()
        {
            // Rejects such a prefix because it would shift the split in TryParse: "my-agent-12-x"
            // would parse with the prefix "my" and fail on "agent" as the process id.
            if (GetPrefix().Contains(Separator.ToString()))
            {
                throw new InvalidOperationException("The server id prefix may not contain the literal '-'.");
            }

            var builder = new StringBuilder();
            builder
                .Append(GetPrefix())
                .Append(Separator)
                .Append(GetProcessIdSafe())
                .Append(Separator)
                .Append(Guid.NewGuid().ToString().Substring(0, 8));
            return builder.ToString();
        }

        /// <inheritdoc />
        public virtual bool TryParse(string serverId, out ServerIdParseResult result)
        {
            // prefix-pid-random: the prefix holds no separator, so the first two split the parts.
            var parts = serverId?.Split(new[] { Separator }, 3);
            // A null id, fewer than three parts, or a non-numeric middle part, as in
            // "agent-x-abc", all return false with a null result. For "agent-1234-abcd1234" the
            // parts are "agent", "1234" and "abcd1234", so ProcessId is 1234.
            if (parts == null || parts.Length != 3 || !int.TryParse(parts[1], out var processId))
            {
                result = null;
                return false;
            }

            result = new ServerIdParseResult(serverId, parts[0], processId);
            return true;
        }

        protected virtual string GetPrefix()
        {
            return "agent";
        }

        /// <summary>
        /// If the current process cannot be queried, 0 is used, so the id still has a numeric
        /// middle part that parses.
        /// </summary>
        private static int GetProcessIdSafe()
        {
            try
            {
                using Process currentProcess = Process.GetCurrentProcess();
                return currentProcess.Id;
            }
            catch
            {
                return 0;
            }
        }
    }
}
