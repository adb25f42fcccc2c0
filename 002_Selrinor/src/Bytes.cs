/*
 * Byte helpers: a fixed error-domain string, Base64 encoding, and arrays of the requested length
 * filled from the platform's cryptographic random generator.
 */
using System;
using System.Security.Cryptography;

namespace Selrinor
{
	public class Bytes
	{
		public static string GetErrorDomain()
		{
			return "BytesErrorDomain";
		}
		public static string EncodeBase64(byte[] data)
		{
			return Convert.ToBase64String(data);
		}
		public static byte[] CreateRandomByteArray(int len)
		{
			byte[] buf = new byte[len];
			using(RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()){
				rng.GetBytes(buf);
			}
			return buf;
		}
	}
}
