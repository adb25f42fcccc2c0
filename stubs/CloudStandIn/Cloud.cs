// A stand-in for the cloud services whose hosts are fixed in the programs' code, written for this
// project. It is an HTTP proxy on 127.0.0.1: a program started with http_proxy=http://127.0.0.1:PORT
// (and no_proxy=127.0.0.1,localhost) sends it "CONNECT host:443", which it answers with TLS under a
// certificate for that host from its own CA (CertificateAuthority.cs); the requests in that tunnel,
// and plain proxied http requests, go to the handler registered for their host, method and path.
//
// Adding a service: a file Cloud.<Service>.cs holding
//
//     public partial class Cloud
//     {
//         // Every parameterless method named Register*() is called once at start.
//         private void RegisterExample()
//         {
//             Register("api.example.com", "GET", "/v1/items/*", GetItem);
//         }
//
//         private Response GetItem(Request theRequest)
//         {
//             string file = Path.Combine(Folder("example"), theRequest.Rest);   // the service's own files
//             return File.Exists(file) ? Response.Bytes(200, File.ReadAllBytes(file), "application/octet-stream")
//                 : Response.Json(404, new JObject { ["error"] = "not found" });
//         }
//     }
//
// Host: exact, or "*.domain" for any host under domain. Method: "GET", "POST", ... or "*". Path
// (query left out): exact, or ending with "*" for every path with that beginning (Request.Rest
// holds the rest). The longest matching path wins. Option("name") / Options("name") are the values
// given on the command line as --name VALUE. A handler's exception is answered with 500.
// --forward HOST=PORT hands a host's CONNECT tunnel (after TLS) on to plain HTTP 127.0.0.1:PORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public class Request
	{
		public string Method;
		public string Host;
		public string Path;         // without the query, not unescaped
		public string Rest;         // what a path registered as ".../*" matched at the "*"
		public string Query = "";   // without "?"
		public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public byte[] Body = new byte[0];

		public string Header(string theName)
		{
			string value;
			return Headers.TryGetValue(theName, out value) ? value : null;
		}

		public string Text { get { return Encoding.UTF8.GetString(Body); } }

		public JObject Json { get { return JObject.Parse(Text); } }

		// The query's parameters, or those of an application/x-www-form-urlencoded body.
		public Dictionary<string, string> QueryParams { get { return Cloud.ParseForm(Query); } }

		public Dictionary<string, string> Form { get { return Cloud.ParseForm(Text); } }
	}

	public class Response
	{
		public int Status;
		public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public byte[] Body = new byte[0];

		public static Response Bytes(int theStatus, byte[] theBody, string theContentType)
		{
			Response response = new Response { Status = theStatus, Body = theBody };
			response.Headers["Content-Type"] = theContentType;
			return response;
		}

		public static Response Text(int theStatus, string theText, string theContentType = "text/plain; charset=utf-8")
		{
			return Bytes(theStatus, Encoding.UTF8.GetBytes(theText), theContentType);
		}

		public static Response Json(int theStatus, JToken theJson)
		{
			return Text(theStatus, theJson.ToString(Formatting.None), "application/json; charset=utf-8");
		}
	}

	public partial class Cloud
	{
		public delegate Response Handler(Request theRequest);

		private class Route
		{
			public string Host, Method, Path;
			public Handler Handler;
		}

		private readonly string _dir;
		private readonly Dictionary<string, List<string>> _options;
		private readonly List<Route> _routes = new List<Route>();
		private readonly Dictionary<string, int> _forwards = new Dictionary<string, int>();
		private TcpListener _listener;

		public CertificateAuthority Authority { get; private set; }
		public int Port { get; private set; }

		public Cloud(string theDir, Dictionary<string, List<string>> theOptions)
		{
			_dir = theDir;
			_options = theOptions;
			Directory.CreateDirectory(_dir);
			Authority = new CertificateAuthority(_dir);
			foreach (string forward in Options("forward")) {
				string[] hostAndPort = forward.Split('=');
				_forwards[hostAndPort[0].ToLowerInvariant()] = int.Parse(hostAndPort[1]);
			}
			foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
				if (method.Name.StartsWith("Register") && method.Name != "Register" && method.GetParameters().Length == 0) {
					method.Invoke(this, null);
				}
			}
		}

		public void Register(string theHost, string theMethod, string thePath, Handler theHandler)
		{
			_routes.Add(new Route { Host = theHost.ToLowerInvariant(), Method = theMethod, Path = thePath, Handler = theHandler });
		}

		public List<string> Options(string theName)
		{
			List<string> values;
			return _options.TryGetValue(theName, out values) ? values : new List<string>();
		}

		public string Option(string theName)
		{
			return Options(theName).LastOrDefault();
		}

		// The folder a service keeps its files in, under the stand-in's folder.
		public string Folder(string theService)
		{
			string folder = System.IO.Path.Combine(_dir, theService);
			Directory.CreateDirectory(folder);
			return folder;
		}

		public void Start(int thePort)
		{
			_listener = new TcpListener(IPAddress.Loopback, thePort);
			_listener.Start();
			Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
			new Thread(AcceptLoop) { IsBackground = true, Name = "accept" }.Start();
		}

		public void Stop()
		{
			_listener.Stop();
		}

		public static Dictionary<string, string> ParseForm(string theText)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (string pair in theText.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
				int equals = pair.IndexOf('=');
				string name = equals < 0 ? pair : pair.Substring(0, equals);
				string value = equals < 0 ? "" : pair.Substring(equals + 1);
				values[Uri.UnescapeDataString(name.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
			}
			return values;
		}

		private static bool HostMatches(string thePattern, string theHost)
		{
			return thePattern.StartsWith("*.") ? theHost.EndsWith(thePattern.Substring(1)) : thePattern == theHost;
		}

		private int ForwardPort(string theHost)
		{
			foreach (KeyValuePair<string, int> forward in _forwards) {
				if (HostMatches(forward.Key, theHost)) {
					return forward.Value;
				}
			}
			return 0;
		}

		private void AcceptLoop()
		{
			while (true) {
				TcpClient client;
				try {
					client = _listener.AcceptTcpClient();
				} catch (Exception) {
					return;
				}
				new Thread(() => Serve(client)) { IsBackground = true, Name = "connection" }.Start();
			}
		}

		private void Serve(TcpClient theClient)
		{
			try {
				using (theClient) {
					Stream stream = theClient.GetStream();
					string tunnelHost = null;
					Request request = ReadRequest(stream, null);
					if (request != null && request.Method == "CONNECT") {
						tunnelHost = request.Host;
						int forwardPort = ForwardPort(tunnelHost);
						// Unlike a real proxy, this one connects nothing to the outside: a CONNECT
						// to a host with no route and no --forward gets 502.
						if (forwardPort == 0 && !_routes.Any(r => HostMatches(r.Host, tunnelHost))) {
							Log(request, 502);
							WriteResponse(stream, request, Response.Text(502, "CloudStandIn: no service for " + tunnelHost));
							return;
						}
						byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
						stream.Write(established, 0, established.Length);
						SslStream ssl = new SslStream(stream);
						// Only TLS 1.2 is offered and no client certificate is asked for, so a
						// client that insists on TLS 1.3 fails the handshake.
						ssl.AuthenticateAsServer(Authority.CertificateForHost(tunnelHost), false, SslProtocols.Tls12, false);
						if (forwardPort != 0) {
							Log(request, 200, " (to 127.0.0.1:" + forwardPort + ")");
							Pipe(ssl, forwardPort);
							return;
						}
						stream = new BufferedStream(ssl);
						request = ReadRequest(stream, tunnelHost);
					}
					while (request != null) {
						Response response = Dispatch(request);
						Log(request, response.Status);
						WriteResponse(stream, request, response);
						// The request line's HTTP version is never read, so only an explicit
						// Connection: close ends the connection. An HTTP/1.0 request without that
						// header is kept open as persistent.
						if ("close".Equals(request.Header("Connection"), StringComparison.OrdinalIgnoreCase)) {
							return;
						}
						request = ReadRequest(stream, tunnelHost);
					}
				}
			} catch (Exception e) {
				Console.Error.WriteLine("CloudStandIn: connection: " + e.Message);
			}
		}

		private Response Dispatch(Request theRequest)
		{
			string host = theRequest.Host.ToLowerInvariant();
			Route best = null;
			foreach (Route route in _routes) {
				bool prefix = route.Path.EndsWith("*");
				string path = prefix ? route.Path.Substring(0, route.Path.Length - 1) : route.Path;
				if (HostMatches(route.Host, host) && (route.Method == "*" || route.Method == theRequest.Method)
					&& (prefix ? theRequest.Path.StartsWith(path) : theRequest.Path == path)
					&& (best == null || route.Path.Length > best.Path.Length)) {
					best = route;
				}
			}
			if (best == null) {
				return Response.Text(404, "CloudStandIn: nothing at " + theRequest.Method + " " + host + theRequest.Path);
			}
			if (best.Path.EndsWith("*")) {
				theRequest.Rest = theRequest.Path.Substring(best.Path.Length - 1);
			}
			try {
				return best.Handler(theRequest);
			} catch (Exception e) {
				Console.Error.WriteLine("CloudStandIn: " + theRequest.Method + " " + host + theRequest.Path + ": " + e);
				return Response.Text(500, "CloudStandIn: " + e.Message);
			}
		}

		private static readonly object logLock = new object();

		private static void Log(Request theRequest, int theStatus, string theNote = "")
		{
			lock (logLock) {
				Console.WriteLine(theRequest.Method + " " + theRequest.Host + theRequest.Path + " " + theStatus + theNote);
				Console.Out.Flush();
			}
		}

		// Hands the decrypted tunnel on to a plain HTTP server on 127.0.0.1 and back.
		private static void Pipe(Stream theClient, int thePort)
		{
			using (TcpClient server = new TcpClient()) {
				server.Connect(IPAddress.Loopback, thePort);
				Stream serverStream = server.GetStream();
				Thread up = new Thread(() => {
					try {
						theClient.CopyTo(serverStream);
					} catch (Exception) {
					}
					try {
						server.Client.Shutdown(SocketShutdown.Send);
					} catch (Exception) {
					}
				}) { IsBackground = true };
				up.Start();
				try {
					serverStream.CopyTo(theClient);
				} catch (Exception) {
				}
				theClient.Close();
				up.Join(5000);
			}
		}

		private static string ReadLine(Stream theStream)
		{
			List<byte> line = new List<byte>();
			while (true) {
				int b = theStream.ReadByte();
				if (b < 0) {
					return line.Count == 0 ? null : Encoding.ASCII.GetString(line.ToArray());
				}
				if (b == '\n') {
					return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
				}
				line.Add((byte)b);
			}
		}

		private static byte[] ReadExactly(Stream theStream, long theLength)
		{
			byte[] data = new byte[theLength];
			int done = 0;
			while (done < theLength) {
				int n = theStream.Read(data, done, (int)Math.Min(theLength - done, 1 << 20));
				if (n <= 0) {
					throw new EndOfStreamException("request body ended early");
				}
				done += n;
			}
			return data;
		}

		// Reads one request; null at the end of the connection. The host is the tunnel's, the one
		// of an absolute URI (a proxied http request), or the Host header's.
		private static Request ReadRequest(Stream theStream, string theTunnelHost)
		{
			string line = ReadLine(theStream);
			while (line == "") {
				line = ReadLine(theStream);
			}
			if (line == null) {
				return null;
			}
			string[] parts = line.Split(' ');
			Request request = new Request { Method = parts[0] };
			string target = parts[1];
			// A repeated header keeps only its last value here, whereas HTTP allows repeated
			// fields to be combined into one list.
			for (string header = ReadLine(theStream); !string.IsNullOrEmpty(header); header = ReadLine(theStream)) {
				int colon = header.IndexOf(':');
				request.Headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
			}
			if (request.Method == "CONNECT") {
				// The CONNECT port is dropped, so a tunnel to any port of a host reaches the same
				// handlers as port 443.
				request.Host = target.Split(':')[0].ToLowerInvariant();
				request.Path = "";
				return request;
			}
			if (target.StartsWith("http://") || target.StartsWith("https://")) {
				Uri uri = new Uri(target);
				request.Host = uri.Host;
				target = uri.PathAndQuery;
			} else {
				request.Host = theTunnelHost ?? (request.Header("Host") ?? "").Split(':')[0];
			}
			int question = target.IndexOf('?');
			request.Path = question < 0 ? target : target.Substring(0, question);
			request.Query = question < 0 ? "" : target.Substring(question + 1);

			if ("100-continue".Equals(request.Header("Expect"), StringComparison.OrdinalIgnoreCase)) {
				byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
				theStream.Write(proceed, 0, proceed.Length);
				theStream.Flush();
			}
			if ("chunked".Equals(request.Header("Transfer-Encoding"), StringComparison.OrdinalIgnoreCase)) {
				using (MemoryStream body = new MemoryStream()) {
					for (long size = Convert.ToInt64(ReadLine(theStream).Split(';')[0].Trim(), 16); size > 0; size = Convert.ToInt64(ReadLine(theStream).Split(';')[0].Trim(), 16)) {
						body.Write(ReadExactly(theStream, size), 0, (int)size);
						ReadLine(theStream);
					}
					// Trailer fields after the last chunk are read and dropped.
					while (!string.IsNullOrEmpty(ReadLine(theStream))) {
					}
					request.Body = body.ToArray();
				}
			} else if (request.Header("Content-Length") != null) {
				request.Body = ReadExactly(theStream, long.Parse(request.Header("Content-Length")));
			}
			return request;
		}

		private static void WriteResponse(Stream theStream, Request theRequest, Response theResponse)
		{
			StringBuilder head = new StringBuilder();
			head.Append("HTTP/1.1 " + theResponse.Status + " " + Reason(theResponse.Status) + "\r\n");
			foreach (KeyValuePair<string, string> header in theResponse.Headers) {
				if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) {
					head.Append(header.Key + ": " + header.Value + "\r\n");
				}
			}
			// Every response goes out with Content-Length and is never chunked. A Content-Length
			// set by a handler is sent instead of the body's length.
			string length = theResponse.Headers.ContainsKey("Content-Length") ? theResponse.Headers["Content-Length"] : "" + theResponse.Body.Length;
			head.Append("Content-Length: " + length + "\r\n\r\n");
			byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
			theStream.Write(headBytes, 0, headBytes.Length);
			if (theRequest.Method != "HEAD") {
				theStream.Write(theResponse.Body, 0, theResponse.Body.Length);
			}
			theStream.Flush();
		}

		private static string Reason(int theStatus)
		{
			switch (theStatus) {
				case 200: return "OK";
				case 201: return "Created";
				case 204: return "No Content";
				case 206: return "Partial Content";
				case 302: return "Found";
				case 400: return "Bad Request";
				case 401: return "Unauthorized";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				case 409: return "Conflict";
				case 416: return "Range Not Satisfiable";
				case 500: return "Internal Server Error";
				case 502: return "Bad Gateway";
				default: return "Status " + theStatus;
			}
		}
	}
}
