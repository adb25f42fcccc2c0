/*
 * Sends a binary request body by HTTP POST to a fixed loopback endpoint and returns the response
 * body, reporting failures through an FError passed by reference. A status outside 200–299 becomes
 * an error in this class's error domain. ReadResponseHeader reads a leading boolean from a
 * response stream and, when it is false, builds the error from the data that follows.
 */
using System;
using System.IO;
using System.Linq;

namespace Selrinor
{
    public class AgentConnection
    {
        public AgentConnection()
        {
        }
        public static string GetErrorDomain()
        {
            return "AgentConnectionErrorDomain";
        }
        public static Uri GetUri()
        {
            return new Uri("http://127.0.0.1:49030/");
        }
        public static byte[] ExecuteRequest(byte[] request, ref FError error)
        {
            HTTPConnection connection = new HTTPConnection(GetUri(), "POST");
            connection.ConnectionTimeoutMillis = -1;
            connection.ReadWriteTimeoutMillis = -1;
            connection.SetRequestHeader("Content-Type", "binary/octet-stream");

            // The stream wraps the caller's array read-only, and a null request throws at
            // request.Length.
            using (MemoryStream requestInputStream = new MemoryStream(request, 0, request.Length, false))
            {
                using (MemoryStream requestOutputStream = new MemoryStream())
                {
                    if (!connection.ExecuteRequest(requestInputStream, 0, requestInputStream.Length, requestOutputStream, null, ref error))
                    {
                        return null;
                    }

                    // A status of 404, for example, yields an error with code 404 and message
                    // "HTTP error 404".
                    if (connection.ResponseCode < 200 || connection.ResponseCode > 299)
                    {
                        error = new FError(GetErrorDomain(), connection.ResponseCode, "HTTP error " + connection.ResponseCode);
                        return null;
                    }
                    return requestOutputStream.ToArray();
                }
            }
        }

        public static bool ReadResponseHeader(System.IO.Stream stream, ref FError error)
        {
            bool success = false;
            if (!BooleanIO.Read(ref success, stream, ref error))
            {
                return false;
            }
            // A false flag means the stream continues with serialized error data rather than a
            // result.
            if (!success)
            {
                error = FError.NewFError(stream, ref error);
                return false;
            }
            return true;
        }
    }
}
