/*
 * Serializes an optional FError as a presence flag, then the domain, code, description and a
 * counted list of user-info entries. Each entry is a key, a flag saying whether the value is an
 * int, then either the int as an unsigned 32-bit value or the value as a string. Read follows
 * Write's order and rebuilds the error from the same fields.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
	public class FErrorIO
	{
		public static void Write(FError error, MemoryStream stream) {
			BooleanIO.Write(error != null, stream);
			if (error != null) {
				StringIO.Write(error.Domain, stream);
				IntegerIO.WriteUInt32((uint)error.Code, stream);
				StringIO.Write(error.Description, stream);
				Dictionary<string, object> userInfoValues = error.UserInfo.Values;
				IntegerIO.WriteUInt32((uint)userInfoValues.Count, stream);
				foreach (string key in userInfoValues.Keys) {
					StringIO.Write(key, stream);
					object value = userInfoValues[key];
					BooleanIO.Write(value is int, stream);
					if (value is int) {
						IntegerIO.WriteUInt32((uint)(int)value, stream);
					} else {
						StringIO.Write(value as string, stream);
					}
				}
			}
		}
		
		public static bool Read(ref FError outError, Stream stream, ref FError error) {
			// Cleared first, so a true return with null means no error was stored, and a false
			// return never leaves a half-built error.
			outError = null;
			
			bool present = false;
			if (!BooleanIO.Read(ref present, stream, ref error)) {
				return false;
			}
			if (present) {
				string domain = null;
				uint code = 0;
				string description = null;
				if (!StringIO.Read(ref domain, stream, ref error) 
					|| !IntegerIO.ReadUInt32(ref code, stream, ref error) 
					|| !StringIO.Read(ref description, stream, ref error)) {
					return false;
				}
				UserInfo userInfo = new UserInfo();
				uint userInfoValueCount = 0;
				if (!IntegerIO.ReadUInt32(ref userInfoValueCount, stream, ref error)) {
					return false;
				}
				for (uint i = 0; i < userInfoValueCount; i++) {
					string key = null;
					bool isInt = false;
					if (!StringIO.Read(ref key, stream, ref error) 
						|| !BooleanIO.Read(ref isInt, stream, ref error)) {
						return false;
					}
					if (isInt) {
						uint intValue = 0;
						if (!IntegerIO.ReadUInt32(ref intValue, stream, ref error)) {
							return false;
						}
						// The unsigned value read from the stream is cast back to int, mirroring
						// the cast in Write.
						userInfo.Put(key, (int)intValue);
					} else {
						string s = null;
						if (!StringIO.Read(ref s, stream, ref error)) {
							return false;
						}
						userInfo.Put(key, s);
					}
				}
				outError = new FError(domain, (int)code, description, userInfo);
			}
			return true;
		}
	}
}
