namespace Telrario.TeamServer
{
	/// <summary>
	/// Possible response statuses we can get back from the server
	/// </summary>
	/// <remarks>
	/// The preflight process can return the following status:
	/// 
	///		1) An overall "Success", "Failed, retry, "failure", for exaple.
	///		2) An "ApplicationArchived", meaning we can change our mode to audit.
	///		3) An "AuthenticationError", meaning we need to invalidate our client, get a new client and try again. This is explicit because at the time
	///		   we want to explicitly invalidate the client because we are about to do a retry. If it was just a failure, it might return the same token
	///		   and we'd be stuck in a loop.
	/// </remarks>
	/// 
	public enum ResponseStatus
	{
		/// <summary>
		/// Members take implicit values 0 to 4, so reordering changes any stored or compared
		/// numeric value; default(ResponseStatus) is Failure.
		/// </summary>
		Failure,
		RetryNeeded,
		AppArchived,
		/// <summary>
		/// Kept separate from Failure so the client is invalidated before a retry, avoiding a loop
		/// that reuses the same token.
		/// </summary>
		AuthenticationError,
		Success
	}
}
