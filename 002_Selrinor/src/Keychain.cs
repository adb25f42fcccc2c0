/*
 * Stores password bytes as items keyed by a label and account pair. Supports lookup,
 * create-or-update and deletion, with errors tied to GetErrorDomain's domain.
 */
namespace Selrinor {
    public interface Keychain {
        string GetErrorDomain();
        KeychainItem GetExistingItemWithLabelAndAccount(string theLabel, string theAccount, ref FError error);
        KeychainItem CreateOrUpdateItem(string theLabel, string theAccount, byte[] thePasswordData, ref FError error);
        bool DestroyItemWithLabelAndAccount(string theLabel, string theAccount, ref FError error);
    }
}
