namespace Selrinor
{
	/// <summary>
	/// The agent keeps its secrets in the local store on this computer.
	/// </summary>
	public class KeychainFactory
	{
		public static Keychain GetKeychain()
		{
			return new BaseKeychain();
		}
	}
}
