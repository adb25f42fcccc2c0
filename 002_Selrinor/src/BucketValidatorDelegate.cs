/*
 * Reports a count of validated files for a given Bucket.
 */
namespace Selrinor
{
	public interface BucketValidatorDelegate
	{
		void BucketValidatorDidValidateFiles(uint thecount, Bucket theBucket);
	}
}
