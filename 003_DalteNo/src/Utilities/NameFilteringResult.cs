namespace DalteNo.Utilities
{
	/// <summary>
	/// Passed is the default value zero, so an unset result counts as passing.
	/// </summary>
	public enum NameFilteringResult
	{
		Passed, // no filtering enabled or item passed against filter
		Blacklisted, // item is black listed
		NotInWhitelist // there is a whitelist present and item not does present
	}
}
