namespace Selrinor
{
	public class Constants
	{
		/// <summary>
		/// AWS request signature version 4, as S3AuthorizationProviderFactory.GetProvider takes it.
		/// </summary>
		public const int kSignerTypeAWS4 = 4;
	}
}
