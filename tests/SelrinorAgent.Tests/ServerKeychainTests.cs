using System;
using System.Text;
using Selrinor;
using Xunit;

// The agent's request server answering the app's own RemoteKeychain (linked from 001), which is
// how the app keeps target secrets in the agent's keychain.
public class ServerKeychainTests
{
    [Fact]
    public void RemoteKeychainStoresReadsAndDeletesAnItemInTheAgentsKeychain()
    {
        Assert.NotNull(AgentTestLibrary.Root); // the agent's keychain lives in the temp user folder
        Server server = new Server(null, null, null);
        server.Start();
        try {
            Keychain keychain = new RemoteKeychain();
            string account = Guid.NewGuid().ToString().ToUpper();
            FError error = null;

            KeychainItem created = keychain.CreateOrUpdateItem("Arq Target", account, Encoding.UTF8.GetBytes("the secret"), ref error);
            Assert.True(created != null, "" + error);
            KeychainItem read = keychain.GetExistingItemWithLabelAndAccount("Arq Target", account, ref error);
            Assert.True(read != null, "" + error);
            Assert.Equal(new[] { "Arq Target", account, "the secret" }, new[] { read.Label, read.Account, Encoding.UTF8.GetString(read.PasswordData) });
            Assert.Equal("the secret", Encoding.UTF8.GetString(new BaseKeychain().GetExistingItemWithLabelAndAccount("Arq Target", account, ref error).PasswordData));

            Assert.True(keychain.DestroyItemWithLabelAndAccount("Arq Target", account, ref error), "" + error);
            Assert.Null(keychain.GetExistingItemWithLabelAndAccount("Arq Target", account, ref error));
            Assert.Equal(-2, error.Code);
            Assert.Equal("KeychainErrorDomain", error.Domain);
        } finally {
            server.Stop();
        }
    }
}
