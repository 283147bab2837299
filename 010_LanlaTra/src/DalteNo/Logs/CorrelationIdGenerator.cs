/*
 * Builds 64-bit correlation ids from a thread-safe per-instance counter, the process id and the
 * app-domain id. The static constructor captures both ids once. Next packs them into separate bit
 * fields, and Reverse supplies the counter's bit-reversed form.
 */
using System;
using System.Threading;

namespace DalteNo.Logs
{
    public class CorrelationIdGenerator
    {
        private static readonly int ProcessId;
        private static readonly int DomainId;

        private int _lastId;

        /// <summary>
        /// If the process id cannot be read, 0 is used so that type initialization does not fail.
        /// </summary>
        static CorrelationIdGenerator()
        {
            try
            {
                ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
            }
            catch (Exception)
            {
                ProcessId = 0;
            }

            DomainId = AppDomain.CurrentDomain.Id;
        }

        public CorrelationId Next()
        {
            // Takes the low 15 bits of the counter, reverses them into bits 40..26, puts the
            // process id's low 16 bits in bits 25..10 and the domain id's low 10 bits in bits
            // 9..0. For example, counter 1 becomes 0x8000, then 0x4000 after the shift, then
            // 0x4000 << 26.
            long idPart1 = (long)(Reverse((ushort)(Interlocked.Add(ref _lastId, 1) & 32767)) >> 1) << 26;
            long idPart2 = (ProcessId & 0xffff) << 10;
            long idPart3 = DomainId & 0x3ff;
            return new CorrelationId(idPart1 | idPart2 | idPart3);
        }

        /// <summary>
        /// Reverses the 16 bits by swapping adjacent bits, then pairs, then nibbles, then bytes.
        /// </summary>
        private static ushort Reverse(ushort input)
        {
            var v = (long)input;

            v = (v >> 1) & 0x5555555555555555 | (v & 0x5555555555555555) << 1;
            v = (v >> 2) & 0x3333333333333333 | (v & 0x3333333333333333) << 2;
            v = (v >> 4) & 0x0F0F0F0F0F0F0F0F | (v & 0x0F0F0F0F0F0F0F0F) << 4;
            v = (v >> 8) & 0x00FF00FF00FF00FF | (v & 0x00FF00FF00FF00FF) << 8;

            return (ushort)v;
        }
    }
}
