/*
 * Supplies a new RemoteKeychain as the Keychain on every call.
 */
namespace Selrinor
{
public class KeychainFactory
{
	public static Keychain GetKeychain()
	{
		return new RemoteKeychain();
	}
}
}
