namespace Selrinor
{
	/// <summary>
	/// The operating system of the computer that made a backup record.
	/// </summary>
	public enum ComputerOSType
	{
		kComputerOSTypeMac = 1,
		kComputerOSTypeWindows = 2
	}
}
