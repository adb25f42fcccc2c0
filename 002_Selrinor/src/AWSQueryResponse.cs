/*
 * Holds the status code, headers and body of one AWS query response. Nothing changes them after
 * construction.
 */
using System.Security.Cryptography;
using System.Collections.Generic;
using log4net;

namespace Selrinor {
	public class AWSQueryResponse {
		private int code;
		private Dictionary<string,string> headers;
		private byte[] body;

		public AWSQueryResponse (int theCode, Dictionary<string,string> theHeaders, byte[] theBody) {
			this.code = theCode;
			this.headers = theHeaders;
			this.body = theBody;
		}
		
		public int Code {
			get {
				return this.code;
			}
		}

		public byte[] Body {
			get {
				return this.body;
			}
		}
		
		/// <summary>
		/// Returns null for a header that is not present rather than throwing.
		/// </summary>
		public string GetHeader (string key) {
			string value = null;
			if (this.headers.ContainsKey (key)) {
				value = this.headers [key];
			}
			return value;
		}
	}
}
