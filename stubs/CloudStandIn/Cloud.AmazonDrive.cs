// Amazon Drive (API v1), a small working replacement written for this project from the agent's
// calls (AmazonDrive, AmazonDriveRequest, AmazonDriveFolderLister): the account/endpoint call on
// drive.amazonaws.com answers this stand-in's own metadata URL (cdws.us-east-1.amazonaws.com/drive/v1/)
// and content URL (content-na.drive.amazonaws.com/cdproxy/); there: the root node
// (filters=isRoot:true), children (filters=status:AVAILABLE, limit/startToken paging), folder create,
// move (add a parent, remove fromParent), trash, quota, the user profile (api.amazon.com), and on
// the content URL multipart upload (409 NAME_ALREADY_EXISTS with info.nodeId for a taken name),
// overwrite and download (Range). Nodes are kept in amazondrive/ (NodeStore); contentProperties
// size and md5 come from the bytes held. Every call needs a bearer token from the OAuth stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Cloud
	{
		private const string AmazonMetadataUrl = "https://cdws.us-east-1.amazonaws.com/drive/v1/";
		private const string AmazonContentUrl = "https://content-na.drive.amazonaws.com/cdproxy/";
		private NodeStore _amazon;

		private void RegisterAmazonDrive()
		{
			_amazon = new NodeStore(Folder("amazondrive"), "amazonroot");
			Register("drive.amazonaws.com", "GET", "/drive/v1/account/endpoint", AmazonEndpoint);
			Register("api.amazon.com", "GET", "/user/profile", AmazonProfile);
			Register("cdws.us-east-1.amazonaws.com", "*", "/drive/v1/*", AmazonMetadata);
			Register("content-na.drive.amazonaws.com", "*", "/cdproxy/*", AmazonContent);
		}

		private static Response AmazonError(int theStatus, string theCode, string theMessage, string theNodeId = null)
		{
			JObject error = new JObject { ["code"] = theCode, ["message"] = theMessage };
			if (theNodeId != null) {
				error["info"] = new JObject { ["nodeId"] = theNodeId };
			}
			return Response.Json(theStatus, error);
		}

		private JObject AmazonNode(JObject theNode)
		{
			bool folder = (bool)theNode["folder"];
			string date = IsoDate((DateTime)theNode["modified"]);
			// Every node reports version 1 and the same created and modified date, and every file
			// reports the content type application/octet-stream whatever it was uploaded as,
			// unlike the real service, which keeps these per node.
			JObject node = new JObject {
				["id"] = theNode["id"], ["name"] = theNode["name"], ["kind"] = folder ? "FOLDER" : "FILE",
				["parents"] = theNode["parent"].Type == JTokenType.Null ? new JArray() : new JArray(theNode["parent"]),
				["status"] = (bool?)theNode["trashed"] == true ? "TRASH" : "AVAILABLE", ["isRoot"] = theNode["parent"].Type == JTokenType.Null,
				["createdDate"] = date, ["modifiedDate"] = date, ["version"] = 1
			};
			if (!folder) {
				byte[] data = _amazon.Data(theNode);
				node["contentProperties"] = new JObject { ["size"] = data.Length, ["md5"] = NodeStore.MD5Hex(data), ["contentType"] = "application/octet-stream", ["version"] = 1 };
			}
			return node;
		}

		private Response AmazonEndpoint(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return AmazonError(401, "UNAUTHORIZED", "Token has expired");
			}
			return Response.Json(200, new JObject { ["customerExists"] = true, ["contentUrl"] = AmazonContentUrl, ["metadataUrl"] = AmazonMetadataUrl });
		}

		private Response AmazonProfile(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return AmazonError(401, "UNAUTHORIZED", "Token has expired");
			}
			return Response.Json(200, new JObject { ["user_id"] = "amzn1.account.standin", ["name"] = "Stand-in User", ["email"] = Option("email") ?? "user@example.com" });
		}

		// A node that is there and not trashed.
		private JObject AmazonAvailable(string theId)
		{
			JObject node = _amazon.Get(theId);
			return node != null && (bool?)node["trashed"] != true ? node : null;
		}

		private JObject AmazonChildNamed(string theParentId, string theName)
		{
			return _amazon.Children(theParentId).FirstOrDefault(n => (bool?)n["trashed"] != true && string.Equals((string)n["name"], theName, StringComparison.OrdinalIgnoreCase));
		}

		private Response AmazonMetadata(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return AmazonError(401, "UNAUTHORIZED", "Token has expired");
			}
			string[] parts = Uri.UnescapeDataString(theRequest.Rest).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			Dictionary<string, string> query = theRequest.QueryParams;
			if (theRequest.Method == "GET" && parts.Length == 2 && parts[0] == "account" && parts[1] == "quota") {
				// Every account gets the same fixed quota of 2^40 bytes (1 TiB), unlike the real
				// service, which reports the account's own quota; available is that quota minus
				// the bytes held, e.g. 1099511627776 - 1000 = 1099511626776 after one 1000-byte
				// file.
				long quota = 1L << 40;
				return Response.Json(200, new JObject { ["quota"] = quota, ["available"] = quota - _amazon.UsedBytes(), ["lastCalculated"] = IsoDate(DateTime.UtcNow) });
			}
			if (theRequest.Method == "GET" && parts.Length == 1 && parts[0] == "nodes") {
				// Only the isRoot:true filter is served, and any other filter gets a 400 here,
				// though the real service accepts other filters on this call.
				if (query.ContainsKey("filters") && query["filters"] == "isRoot:true") {
					return Response.Json(200, new JObject { ["count"] = 1, ["data"] = new JArray(AmazonNode(_amazon.Get("amazonroot"))) });
				}
				return AmazonError(400, "INVALID_INPUT", "Unsupported filters");
			}
			if (theRequest.Method == "POST" && parts.Length == 1 && parts[0] == "nodes") {
				JObject body = theRequest.Json;
				string parentId = (string)body["parents"]?[0];
				if (parentId == null || AmazonAvailable(parentId) == null) {
					return AmazonError(404, "NOT_FOUND", "Parent not found");
				}
				JObject existing = AmazonChildNamed(parentId, (string)body["name"]);
				if (existing != null) {
					return AmazonError(409, "NAME_ALREADY_EXISTS", "Node with the name " + body["name"] + " already exists under parentId " + parentId + " conflicting NodeId: " + existing["id"], (string)existing["id"]);
				}
				return Response.Json(201, AmazonNode(_amazon.Add((string)body["name"], parentId, "FOLDER".Equals((string)body["kind"]), null)));
			}
			if (parts.Length == 3 && parts[0] == "nodes" && parts[2] == "children") {
				JObject folder = AmazonAvailable(parts[1]);
				if (folder == null) {
					return AmazonError(404, "NOT_FOUND", "Node " + parts[1] + " not found");
				}
				if (theRequest.Method == "GET") {
					List<JObject> children = _amazon.Children(parts[1]).Where(n => (bool?)n["trashed"] != true).ToList();
					// A page holds at most 3 children whatever limit is asked, far fewer than the
					// real service returns. nextToken is the next start index as text: 7 children
					// with limit=200 give pages at 0, 3 and 6, with tokens "3", "6" and then none.
					int limit = query.ContainsKey("limit") ? Math.Min(3, int.Parse(query["limit"])) : 3;
					int start = query.ContainsKey("startToken") ? int.Parse(query["startToken"]) : 0;
					JObject page = new JObject { ["count"] = children.Count, ["data"] = new JArray(children.Skip(start).Take(limit).Select(AmazonNode)) };
					if (start + limit < children.Count) {
						page["nextToken"] = "" + (start + limit);
					}
					return Response.Json(200, page);
				}
				if (theRequest.Method == "POST") {
					JObject body = theRequest.Json;
					JObject child = AmazonAvailable((string)body["childId"]);
					if (child == null) {
						return AmazonError(404, "NOT_FOUND", "Node " + body["childId"] + " not found");
					}
					if ((string)child["parent"] == parts[1]) {
						return AmazonError(400, "INVALID_INPUT", "Node " + child["id"] + " already has parent " + parts[1]);
					}
					if ((string)child["parent"] != (string)body["fromParent"]) {
						return AmazonError(400, "INVALID_INPUT", "Node " + child["id"] + " does not have parent " + body["fromParent"]);
					}
					if (AmazonChildNamed(parts[1], (string)child["name"]) != null) {
						return AmazonError(409, "NAME_ALREADY_EXISTS", "Node with the name " + child["name"] + " already exists under parentId " + parts[1], (string)AmazonChildNamed(parts[1], (string)child["name"])["id"]);
					}
					child["parent"] = parts[1];
					_amazon.Put(child);
					return Response.Json(200, AmazonNode(child));
				}
			}
			if (theRequest.Method == "PUT" && parts.Length == 2 && parts[0] == "trash") {
				JObject node = _amazon.Get(parts[1]);
				if (node == null) {
					return AmazonError(404, "NOT_FOUND", "Node " + parts[1] + " not found");
				}
				if ((bool?)node["trashed"] == true) {
					return AmazonError(409, "NODE_ALREADY_TRASHED", "Node " + parts[1] + " is already in trash");
				}
				node["trashed"] = true;
				_amazon.Put(node);
				return Response.Json(200, AmazonNode(node));
			}
			if (theRequest.Method == "GET" && parts.Length == 2 && parts[0] == "nodes") {
				JObject node = _amazon.Get(parts[1]);
				return node == null ? AmazonError(404, "NOT_FOUND", "Node " + parts[1] + " not found") : Response.Json(200, AmazonNode(node));
			}
			return AmazonError(400, "INVALID_INPUT", "Unsupported: " + theRequest.Method + " " + theRequest.Path);
		}

		private Response AmazonContent(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return AmazonError(401, "UNAUTHORIZED", "Token has expired");
			}
			string[] parts = Uri.UnescapeDataString(theRequest.Rest).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (theRequest.Method == "POST" && parts.Length == 1 && parts[0] == "nodes") {
				var form = MultipartParts(theRequest);
				JObject metadata = JObject.Parse(Encoding.UTF8.GetString(form.First(p => p.Key["content-disposition"].Contains("name=\"metadata\"")).Value));
				byte[] content = form.First(p => p.Key["content-disposition"].Contains("name=\"content\"")).Value;
				string parentId = (string)metadata["parents"]?[0];
				if (parentId == null || AmazonAvailable(parentId) == null) {
					return AmazonError(404, "NOT_FOUND", "Parent not found");
				}
				JObject existing = AmazonChildNamed(parentId, (string)metadata["name"]);
				if (existing != null) {
					return AmazonError(409, "NAME_ALREADY_EXISTS", "Node with the name " + metadata["name"] + " already exists under parentId " + parentId + " conflicting NodeId: " + existing["id"], (string)existing["id"]);
				}
				return Response.Json(201, AmazonNode(_amazon.Add((string)metadata["name"], parentId, false, content)));
			}
			JObject node = parts.Length == 3 && parts[0] == "nodes" && parts[2] == "content" ? AmazonAvailable(parts[1]) : null;
			if (node == null || (bool)node["folder"]) {
				return AmazonError(404, "NOT_FOUND", "Node not found: " + theRequest.Path);
			}
			if (theRequest.Method == "GET") {
				return ObjectStore.Content(theRequest, _amazon.Data(node), "application/octet-stream");
			}
			if (theRequest.Method == "PUT") {
				_amazon.SetData(node, MultipartParts(theRequest).First(p => p.Key["content-disposition"].Contains("name=\"content\"")).Value);
				return Response.Json(200, AmazonNode(node));
			}
			return AmazonError(400, "INVALID_INPUT", "Unsupported: " + theRequest.Method + " " + theRequest.Path);
		}
	}
}
