namespace Selrinor
{
	/// <summary>
	/// Where a restore puts its files, as chosen in the restore destination dialog.
	/// </summary>
	public enum RestoreDestinationType
	{
		Desktop,
		OriginalLocation,
		Other
	}
}
