namespace Selrinor
{
    /// <summary>
    /// A secret stored in a Keychain under a label and account pair.
    /// </summary>
    public class KeychainItem
    {
        public string Label { get; private set; }
        public string Account { get; private set; }
        public byte[] PasswordData { get; private set; }

        public KeychainItem(string theLabel, string theAccount, byte[] thePasswordData)
        {
            Label = theLabel;
            Account = theAccount;
            PasswordData = thePasswordData;
        }
    }
}
