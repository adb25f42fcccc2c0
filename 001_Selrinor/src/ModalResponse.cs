namespace Selrinor
{
	/// <summary>
	/// How a modal dialog was closed. CANCEL is the same value as Cancel.
	/// </summary>
	public enum ModalResponse
	{
		OK,
		Cancel,
		CANCEL = Cancel
	}
}
