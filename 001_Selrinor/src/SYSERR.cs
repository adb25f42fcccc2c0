namespace Selrinor
{
	/// <summary>
	/// Error codes of the app's own files and of the agent's update check.
	/// </summary>
	public static class SYSERR
	{
		// ArqConfig reports a missing config file with this code.
		public const int ENOENT = FError.ERROR_NOT_FOUND;
		// The agent's update check: an update exists but the license does not include it.
		public const int ARQ_UPDATE_AVAILABLE = FError.ERROR_UPDATE_NOT_INCLUDED_IN_LICENSE;
	}
}
