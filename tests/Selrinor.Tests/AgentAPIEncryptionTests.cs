using System.Text;
using Selrinor;
using Xunit;

public class AgentAPIEncryptionTests
{
    // Every app-to-agent call encrypts its JSON body with the app password's derived key.
    [Fact]
    public void EncryptThenDecryptWithTheSamePasswordGivesTheBody()
    {
        FError error = null;
        APIAuthenticator sender = APIAuthenticator.NewWithAppPassword("secret", ref error);
        APIAuthenticator receiver = APIAuthenticator.NewWithAppPassword("secret", ref error);
        byte[] body = Encoding.UTF8.GetBytes("{\"backupPlanId\":3}");

        byte[] ciphertext = sender.Encrypt(body, ref error);
        Assert.NotEqual(body, ciphertext);
        Assert.Equal(body, receiver.Decrypt(ciphertext, ref error));
        Assert.Equal(sender.Base64HMACForDateString("date", ciphertext), receiver.Base64HMACForDateString("date", ciphertext));

        APIAuthenticator wrong = APIAuthenticator.NewWithAppPassword("other", ref error);
        Assert.NotEqual(sender.Base64HMACForDateString("date", ciphertext), wrong.Base64HMACForDateString("date", ciphertext));
    }
}
