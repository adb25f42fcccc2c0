namespace Selrinor
{
	/// <summary>
	/// The kind of advice StorageRecommendationEngine gives for a premium storage location.
	/// </summary>
	public enum StorageRecommendationType
	{
		WithinLimit,
		SingleSetOverLimit,
		MultipleActiveOverLimit,
		OverLimitNoActiveSets
	}
}
