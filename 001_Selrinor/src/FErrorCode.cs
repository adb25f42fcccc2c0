namespace Selrinor
{
	/// <summary>
	/// Error codes the app compares with FError.Code.
	/// </summary>
	public static class FErrorCode
	{
		public const int ObjectNotFound = FError.ERROR_NOT_FOUND;
	}
}
