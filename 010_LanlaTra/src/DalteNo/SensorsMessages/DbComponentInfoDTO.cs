/*
 * Holds a database type and connection string, compared by value so that equal pairs match as
 * dictionary keys or in sets.
 */
namespace DalteNo.SensorsMessages
{
	public class DbComponentInfoDTO
	{
		public string ConnectionString { get; set; }
		public string DbType { get; set; }

		public override bool Equals(object obj)
		{
			DbComponentInfoDTO dto = obj as DbComponentInfoDTO;
			if (dto != null)
			{
				if (dto.ConnectionString == ConnectionString)
				{
					return dto.DbType == DbType;
				}
				return false;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return CombineHashcodes(ConnectionString.GetHashCode(), DbType.GetHashCode());
		}

		#region Private Static Methods
		/// <summary>
		/// Multiplies h1 by 33 through a shift and an add, then XORs h2; for example h1 = 1 and h2
		/// = 2 give 33 ^ 2 = 35.
		/// </summary>
		private static int CombineHashcodes(int h1, int h2)
		{
			return ((h1 << 5) + h1) ^ h2;
		}
		#endregion
	}
}
