/*
 * Checks the app's shared agent client against an HttpListener that plays the agent for one
 * request. PointSharedClientAtListener runs first and moves the shared client to a free loopback
 * port. ServeOnce is then started on a background task before the client call, so a listener is
 * waiting when the request comes in. The task is awaited after the call and gives back what the
 * agent side saw. The first test expects a signed, encrypted request and a decrypted answer. The
 * second signs the agent side under another password, so the client must turn the agent's refusal
 * into its FError.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Selrinor;
using Xunit;

// ArqAgentAPI.Shared is one client for the whole app; tests that point it somewhere share this collection.
[Collection("ArqAgentAPI")]
public class AgentAPIRequestTests
{
    // Points the app's client at a listener on a free loopback port. Mono binds a "localhost"
    // prefix to 127.0.0.1, and the client asks for http://localhost:port.
    private static HttpListener PointSharedClientAtListener(string thePassword)
    {
        // Binding to port 0 lets the system pick a free port, which is read back and released so
        // the HttpListener can take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:" + port + "/");
        listener.Start();
        // The port is written into the private field of the one shared instance, so this affects
        // every test in the "ArqAgentAPI" collection, which is why they share it.
        typeof(ArqAgentAPI).GetField("_agentRequestPort", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ArqAgentAPI.Shared, port);
        ArqAgentAPI.Shared.SetPassword(thePassword);
        return listener;
    }

    // Answers one request as the agent would: a request signed under another app password is
    // refused with the agent's error JSON; otherwise the body is decrypted and the answer goes back
    // encrypted and signed. Gives the decrypted request (or hmacOK false).
    private static Task<JObject> ServeOnce(HttpListener theListener, string theAgentPassword, JObject theAnswer)
    {
        // GetContext blocks until a request arrives, so it runs off the thread that makes the
        // client call.
        return Task.Run(() => {
            HttpListenerContext context = theListener.GetContext();
            FError error = null;
            // The agent side builds its authenticator from its own password; HMAC and decryption
            // only match the client's when both passwords are the same.
            APIAuthenticator auth = APIAuthenticator.NewWithAppPassword(theAgentPassword, ref error);
            byte[] body;
            using (MemoryStream ms = new MemoryStream()) {
                context.Request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string date = context.Request.Headers["X-Selrinor-Date"];
            // The HMAC covers the request's date header and raw body; when it differs, the request
            // is refused before any decryption.
            if (auth.Base64HMACForDateString(date, body) != context.Request.Headers["X-Selrinor-HMAC"]) {
                // The refusal is plain JSON, neither encrypted nor signed; its code -46 and its
                // description are what the second test expects in FError.
                byte[] refusal = Encoding.UTF8.GetBytes("{\"domain\":\"AgentErrorDomain\",\"code\":-46,\"userInfo\":{\"NSLocalizedDescription\":\"invalid app password\"}}");
                context.Response.StatusCode = 401;
                context.Response.OutputStream.Write(refusal, 0, refusal.Length);
                context.Response.Close();
                return new JObject { ["hmacOK"] = false };
            }
            // hmacOK and the URL path are added to the decrypted request, so the test can check
            // them next to the client's own fields.
            JObject request = JObject.Parse(Encoding.UTF8.GetString(auth.Decrypt(body, ref error)));
            request["hmacOK"] = true;
            request["path"] = context.Request.Url.AbsolutePath;

            byte[] answer = auth.Encrypt(Encoding.UTF8.GetBytes(theAnswer.ToString()), ref error);
            // "R" is the RFC 1123 date format; the answer is signed over this date and the
            // encrypted bytes, the same way as the request.
            string answerDate = DateTime.UtcNow.ToString("R");
            context.Response.Headers["X-Selrinor-Date"] = answerDate;
            context.Response.Headers["X-Selrinor-HMAC"] = auth.Base64HMACForDateString(answerDate, answer);
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
            return request;
        });
    }

    [Fact]
    public async Task RequestIsSignedAndEncryptedAndTheAnswerDecrypted()
    {
        using (HttpListener listener = PointSharedClientAtListener("app secret")) {
            // The agent task must start before the client call, or the request would find no one
            // calling GetContext.
            Task<JObject> agent = ServeOnce(listener, "app secret", new JObject { ["totalStoredSize"] = 12345 });

            FError error = null;
            JObject answer = ArqAgentAPI.Shared.ArqPremiumStoredSize("PLAN-1", ref error);
            JObject request = await agent;

            Assert.True(request.Value<bool>("hmacOK"));
            Assert.Equal("/api/v1/selrinorPremiumStoredSize", request.Value<string>("path"));
            Assert.Equal("PLAN-1", request.Value<string>("planUUID"));
            Assert.NotNull(answer);
            // 12345 went out encrypted and must come back unchanged after the client decrypts it.
            Assert.Equal(12345, answer.Value<long>("totalStoredSize"));
        }
    }

    [Fact]
    public async Task RequestUnderAnotherAppPasswordGivesTheAgentsError()
    {
        using (HttpListener listener = PointSharedClientAtListener("app secret")) {
            // The client signs with "app secret" while the agent checks with "other secret", so
            // the HMAC comparison fails.
            Task<JObject> agent = ServeOnce(listener, "other secret", new JObject());

            FError error = null;
            JObject answer = ArqAgentAPI.Shared.ArqPremiumStoredSize("PLAN-1", ref error);

            Assert.False((await agent).Value<bool>("hmacOK"));
            Assert.Null(answer);
            // The client gives null and fills error from the refusal body's code and
            // NSLocalizedDescription.
            Assert.Equal(-46, error.Code);
            Assert.Equal("invalid app password", error.Description);
        }
    }
}
