// Objects of one storage bucket kept in files, written for this project's cloud stand-in:
// <folder>/index.json maps each object name to its metadata (id, size, md5, sha1, time, and what
// the service adds), <folder>/data/<id> holds its bytes. Used by the storage services (B2, GCS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public class ObjectStore
	{
		private static readonly object storeLock = new object();
		private readonly string _folder;

		public ObjectStore(string theFolder)
		{
			_folder = theFolder;
			Directory.CreateDirectory(Path.Combine(_folder, "data"));
		}

		private string IndexPath { get { return Path.Combine(_folder, "index.json"); } }

		private JObject Index()
		{
			return File.Exists(IndexPath) ? JObject.Parse(File.ReadAllText(IndexPath)) : new JObject();
		}

		// Stores theData under theName (replacing what was there); returns its metadata.
		public JObject Put(string theName, byte[] theData, JObject theMetadata)
		{
			theMetadata["name"] = theName;
			theMetadata["id"] = Guid.NewGuid().ToString("N");
			theMetadata["size"] = theData.LongLength;
			theMetadata["md5"] = Convert.ToBase64String(MD5.Create().ComputeHash(theData));
			theMetadata["sha1"] = BitConverter.ToString(SHA1.Create().ComputeHash(theData)).Replace("-", "").ToLowerInvariant();
			theMetadata["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			File.WriteAllBytes(Path.Combine(_folder, "data", (string)theMetadata["id"]), theData);
			lock (storeLock) {
				JObject index = Index();
				JObject old = index[theName] as JObject;
				index[theName] = theMetadata;
				File.WriteAllText(IndexPath, index.ToString());
				if (old != null) {
					File.Delete(Path.Combine(_folder, "data", (string)old["id"]));
				}
			}
			return theMetadata;
		}

		public JObject Get(string theName)
		{
			lock (storeLock) {
				return Index()[theName] as JObject;
			}
		}

		public byte[] Read(JObject theMetadata)
		{
			return File.ReadAllBytes(Path.Combine(_folder, "data", (string)theMetadata["id"]));
		}

		public bool Delete(string theName)
		{
			lock (storeLock) {
				JObject index = Index();
				JObject old = index[theName] as JObject;
				if (old == null) {
					return false;
				}
				index.Remove(theName);
				File.WriteAllText(IndexPath, index.ToString());
				File.Delete(Path.Combine(_folder, "data", (string)old["id"]));
				return true;
			}
		}

		// One page of the names under thePrefix in name order, from theStart on: objects as their
		// metadata, and with a delimiter each deeper "folder" once as a JObject holding only "name"
		// (ending in the delimiter). theNext is the name the next page starts at, or null.
		public List<JObject> List(string thePrefix, string theDelimiter, string theStart, int theMax, out string theNext)
		{
			List<JObject> entries = new List<JObject>();
			lock (storeLock) {
				foreach (JProperty property in Index().Properties().OrderBy(p => p.Name, StringComparer.Ordinal)) {
					if (!property.Name.StartsWith(thePrefix ?? "")) {
						continue;
					}
					string rest = property.Name.Substring((thePrefix ?? "").Length);
					int delimiter = string.IsNullOrEmpty(theDelimiter) ? -1 : rest.IndexOf(theDelimiter);
					if (delimiter < 0) {
						entries.Add((JObject)property.Value);
					} else {
						string folder = (thePrefix ?? "") + rest.Substring(0, delimiter + theDelimiter.Length);
						if (entries.Count == 0 || (string)entries[entries.Count - 1]["name"] != folder) {
							entries.Add(new JObject { ["name"] = folder });
						}
					}
				}
			}
			List<JObject> page = entries.Where(e => theStart == null || string.CompareOrdinal((string)e["name"], theStart) >= 0).ToList();
			theNext = page.Count > theMax ? (string)page[theMax]["name"] : null;
			return page.Take(theMax).ToList();
		}

		// The whole content, or the part a "Range: bytes=FROM-TO" header asks for (206).
		public static Response Content(Request theRequest, byte[] theData, string theContentType)
		{
			Match range = Regex.Match(theRequest.Header("Range") ?? "", @"^bytes=(\d+)-(\d*)$");
			if (!range.Success) {
				return Response.Bytes(200, theData, theContentType);
			}
			long from = long.Parse(range.Groups[1].Value);
			long to = range.Groups[2].Value.Length > 0 ? Math.Min(long.Parse(range.Groups[2].Value), theData.LongLength - 1) : theData.LongLength - 1;
			if (from >= theData.LongLength) {
				Response unsatisfiable = Response.Text(416, "");
				unsatisfiable.Headers["Content-Range"] = "bytes */" + theData.LongLength;
				return unsatisfiable;
			}
			byte[] part = new byte[to - from + 1];
			Array.Copy(theData, from, part, 0, part.LongLength);
			Response response = Response.Bytes(206, part, theContentType);
			response.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + theData.LongLength;
			return response;
		}
	}
}
