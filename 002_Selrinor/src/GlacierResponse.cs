/*
 * Holds the status code and response headers of a successful Glacier request. GetHeader indexes
 * the dictionary directly, so asking for an absent header throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace Selrinor {
    public class GlacierResponse {
        private int code;
        private Dictionary<string, string> headers;

        public GlacierResponse(int theCode, Dictionary<string, string> theHeaders) {
            code = theCode;
            headers = theHeaders;
        }

        public int Code {
            get {
                return code;
            }
        }
        public Dictionary<string, string> Headers {
            get {
                return headers;
            }
        }
        public string GetHeader(string key) {
            return headers[key];
        }
    }
}
