namespace Selrinor
{
	/// <summary>
	/// Severity of an activity or backup record error. The values rise with severity; an activity
	/// whose JSON has no severity is Unspecified.
	/// </summary>
	public enum ActivityErrorSeverity
	{
		Unspecified = -1,
		Unclassified = 0,
		Filtered = 1,
		Retried = 2,
		Moderate = 3,
		High = 4
	}
}
