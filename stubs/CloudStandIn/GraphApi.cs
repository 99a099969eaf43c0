// Part of CloudStandIn, the stand-in cloud server for tests (see Program.cs): Microsoft Graph's OneDrive API
// as ServiceMicrosoft calls it. The app folder (special/approot) is the whole tree here.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
	class GraphApi : CloudApi
	{
		const string ItemsPath = "/v1.0/me/drive/items/", SessionPath = "/v1.0/uploadSession/";

		public override string Service => "microsoft";
		public override bool Handles(string path) { return path.StartsWith("/v1.0/"); }

		protected override HttpError Error(int status, string code, string message)
		{
			return new HttpError(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });
		}

		public override void Handle(Call call)
		{
			// An upload session's URL is its own credential: no bearer token.
			if (call.Method == "PUT" && call.Path.StartsWith(SessionPath))
			{
				_UploadPart(call, GetSession(call.Path.Substring(SessionPath.Length)));
				return;
			}
			Authorize(call);
			if (call.Method == "GET" && call.Path == "/v1.0/me/drive")
				call.Send(200, new JObject { ["owner"] = new JObject { ["user"] = new JObject { ["displayName"] = Server.AccountName, ["email"] = Server.AccountEmail } } });
			else if (call.Method == "GET" && call.Path == "/v1.0/me/drive/special/approot")
				call.Send(200, _Item(""));
			else if (call.Path.StartsWith(ItemsPath))
				_Items(call, call.Path.Substring(ItemsPath.Length));
			else
				throw Error(400, "invalidRequest", "Unknown endpoint " + call.Path);
		}

		/// <summary>items/{id}[/{operation}] and items/{parent-id}:/{name}:/{operation}.</summary>
		void _Items(Call call, string address)
		{
			Match match = Regex.Match(address, @"^([^/:]+)(?::/([^/]+):)?(?:/(\w+))?$");
			string path = match.Success ? Store.PathOf(Uri.UnescapeDataString(match.Groups[1].Value)) : null;
			if (path == null)
				throw Error(404, "itemNotFound", "Item not found: " + address);
			if (match.Groups[2].Success)
			{
				if (!Store.IsFolder(path))
					throw Error(400, "invalidRequest", "The parent is not a folder.");
				path = ItemStore.Join(path, Uri.UnescapeDataString(match.Groups[2].Value));
			}
			string operation = call.Method + " " + match.Groups[3].Value;
			if (!Store.Exists(path) && operation != "PUT content" && operation != "POST createUploadSession")
				throw Error(404, "itemNotFound", "Item not found: /" + path);
			switch (operation)
			{
				case "GET children":
					if (!Store.IsFolder(path))
						throw Error(400, "invalidRequest", "Not a folder: /" + path);
					// All in one page: no @odata.nextLink.
					call.Send(200, new JObject { ["value"] = new JArray(Store.Children(path).Select(_Item)) });
					return;
				case "POST children":
					JObject body = call.Json;
					string folder = ItemStore.Join(path, (string)body["name"]);
					if (!Store.IsFolder(path) || body["folder"] == null)
						throw Error(400, "invalidRequest", "Only folders are made in a folder here.");
					if (Store.Exists(folder)) // conflictBehavior "fail"
						throw Error(409, "nameAlreadyExists", "The name is taken.");
					Store.CreateFolder(folder);
					call.Send(201, _Item(folder));
					return;
				case "GET content":
					call.Send(200, "application/octet-stream", File.ReadAllBytes(Store.Full(path)));
					return;
				case "PUT content":
					bool created = _CheckFile(path);
					Store.Write(path, call.Body, null);
					call.Send(created ? 201 : 200, _Item(path));
					return;
				case "POST createUploadSession":
					JToken item = call.Json["item"];
					if (!_CheckFile(path) && (string)item?["@microsoft.graph.conflictBehavior"] == "fail")
						throw Error(409, "nameAlreadyExists", "The name is taken.");
					Session session = NewSession(new JObject { ["path"] = path, ["modified"] = item?["fileSystemInfo"]?["lastModifiedDateTime"] });
					call.Send(200, new JObject { ["uploadUrl"] = call.Origin + SessionPath + session.Id, ["nextExpectedRanges"] = new JArray("0-") });
					return;
				case "PATCH ":
					JObject patch = call.Json;
					string parentId = (string)patch["parentReference"]?["id"];
					string parent = parentId == null ? ItemStore.ParentOf(path) : Store.PathOf(parentId) ?? throw Error(404, "itemNotFound", "Item not found: " + parentId);
					call.Send(200, _Item(Move(path, parent, (string)patch["name"], "nameAlreadyExists")));
					return;
				case "DELETE ":
					Store.Delete(path);
					call.SendEmpty(204);
					return;
			}
			throw Error(405, "invalidRequest", operation + " is not served here.");
		}

		/// <summary>True if no item has the path yet; a folder there is a 409.</summary>
		bool _CheckFile(string path)
		{
			if (Store.IsFolder(path))
				throw Error(409, "nameAlreadyExists", "A folder has the name.");
			return !Store.Exists(path);
		}

		/// <summary>One part ("Content-Range: bytes first-last/total"): 202 until the last, then the driveItem.</summary>
		void _UploadPart(Call call, Session session)
		{
			if (session == null)
				throw Error(404, "itemNotFound", "No such upload session.");
			Match range = Regex.Match(call.Header("Content-Range") ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
			if (!range.Success || long.Parse(range.Groups[2].Value) - long.Parse(range.Groups[1].Value) + 1 != call.Body.Length)
				throw Error(400, "invalidRange", "Content-Range is missing or does not fit the body.");
			if (long.Parse(range.Groups[1].Value) != session.Data.Length)
				throw Error(416, "invalidRange", "The next range starts at " + session.Data.Length + ".");
			session.Append(call.Body);
			if (session.Data.Length < long.Parse(range.Groups[3].Value))
			{
				call.Send(202, new JObject { ["nextExpectedRanges"] = new JArray(session.Data.Length + "-") });
				return;
			}
			string path = (string)session.Target["path"];
			bool created = _CheckFile(path);
			EndSession(session, path, ParseTime(session.Target["modified"]));
			call.Send(created ? 201 : 200, _Item(path));
		}

		JObject _Item(string path)
		{
			string modified = Time(Store.Modified(path), true);
			JObject item = new JObject { ["id"] = Store.IdOf(path), ["name"] = path == "" ? "approot" : ItemStore.NameOf(path),
				["lastModifiedDateTime"] = modified, ["fileSystemInfo"] = new JObject { ["lastModifiedDateTime"] = modified } };
			if (path != "")
				item["parentReference"] = new JObject { ["id"] = Store.IdOf(ItemStore.ParentOf(path)) };
			if (Store.IsFolder(path))
				item["folder"] = new JObject();
			else
			{
				item["size"] = Store.Size(path);
				item["file"] = new JObject { ["mimeType"] = "application/octet-stream" };
			}
			return item;
		}
	}
}
