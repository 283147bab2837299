namespace DalteNo.Utilities
{
	/// <summary>
	/// CRC-32 (IEEE) of a byte array, the hash that request sampling and the trace data key on.
	/// </summary>
	public static class Crc32
	{
		public static uint Compute(byte[] bytes) => System.IO.Hashing.Crc32.HashToUInt32(bytes);
	}
}
