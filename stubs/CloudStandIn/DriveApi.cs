// Part of CloudStandIn, the stand-in cloud server for tests (see Program.cs): Google Drive's API (drive/v3,
// upload/drive/v3, drive/v2) as ServiceGoogle calls it. "root" is the top folder; an item has one parent here.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
	class DriveApi : CloudApi
	{
		const string FolderType = "application/vnd.google-apps.folder";

		public override string Service => "google";
		public override bool Handles(string path) { return path.StartsWith("/drive/") || path.StartsWith("/upload/drive/"); }

		protected override HttpError Error(int status, string code, string message)
		{
			return new HttpError(status, new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = message, ["status"] = code } });
		}

		public override void Handle(Call call)
		{
			string route = call.Method + " " + Regex.Replace(call.Path, "^(/(upload/)?drive/v[23]/files/).+$", "$1{id}");
			string id = System.Uri.UnescapeDataString(call.Path.Substring(call.Path.LastIndexOf('/') + 1));
			// A resumable upload's session URL is its own credential: no bearer token.
			if (route == "PUT /upload/drive/v3/files")
			{
				_Upload(call, GetSession(call.Query["upload_id"]));
				return;
			}
			Authorize(call);
			switch (route)
			{
				case "GET /drive/v3/about":
					call.Send(200, new JObject { ["user"] = new JObject { ["displayName"] = Server.AccountName, ["emailAddress"] = Server.AccountEmail } });
					return;
				case "GET /drive/v3/files":
					_List(call);
					return;
				case "POST /drive/v3/files":
					JObject metadata = call.Json;
					if ((string)metadata["mimeType"] != FolderType)
						throw Error(400, "badRequest", "Only folders are made without content here.");
					string folder = _NewPath(metadata);
					Store.CreateFolder(folder);
					call.Send(200, _Resource(folder));
					return;
				case "GET /drive/v3/files/{id}":
					if (call.Query["alt"] == "media")
						call.Send(200, "application/octet-stream", File.ReadAllBytes(Store.Full(_Existing(id))));
					else
						call.Send(200, _Resource(_Existing(id)));
					return;
				case "PATCH /drive/v3/files/{id}":
					_Move(call, _Existing(id));
					return;
				case "DELETE /drive/v2/files/{id}":
					Store.Delete(_Existing(id));
					call.SendEmpty(204);
					return;
				case "POST /upload/drive/v3/files":
					_Initiate(call, new JObject { ["path"] = _NewPath(call.Json) });
					return;
				case "PATCH /upload/drive/v3/files/{id}":
					_Initiate(call, new JObject { ["id"] = Store.IdOf(_Existing(id)) });
					return;
			}
			throw Error(404, "notFound", "Unknown endpoint " + route);
		}

		string _Existing(string id)
		{
			string path = id == "root" ? "" : Store.PathOf(id);
			if (path == null)
				throw Error(404, "notFound", "File not found: " + id + ".");
			return path;
		}

		/// <summary>The path of a new item from its metadata (name; parents[0], else the top folder). Drive would
		/// take a second item of a name; a disk cannot, so that is a 409.</summary>
		string _NewPath(JObject metadata)
		{
			string parent = _Existing((string)metadata["parents"]?[0] ?? "root");
			if (!Store.IsFolder(parent))
				throw Error(400, "invalidParent", "The parent is not a folder.");
			string path = ItemStore.Join(parent, (string)metadata["name"]);
			if (Store.Exists(path))
				throw Error(409, "duplicate", "The name is taken.");
			return path;
		}

		/// <summary>Lists the folder in q ("'id' in parents"); an unknown folder lists empty.</summary>
		void _List(Call call)
		{
			Match parent = Regex.Match(call.Query["q"] ?? "", "'([^']*)' in parents");
			if (!parent.Success)
				throw Error(400, "invalidQuery", "Only \"'<id>' in parents\" is understood here.");
			string folder = parent.Groups[1].Value == "root" ? "" : Store.PathOf(parent.Groups[1].Value);
			// All in one page: no nextPageToken.
			List<string> children = folder != null && Store.IsFolder(folder) ? Store.Children(folder) : new List<string>();
			call.Send(200, new JObject { ["files"] = new JArray(children.Select(_Resource)) });
		}

		/// <summary>files.update: a new name in the body, a new parent in addParents (removeParents is the old one).</summary>
		void _Move(Call call, string path)
		{
			string added = call.Query["addParents"];
			call.Send(200, _Resource(Move(path, added != null ? _Existing(added) : ItemStore.ParentOf(path), (string)call.Json["name"], "duplicate")));
		}

		/// <summary>Starts a resumable upload (uploadType=resumable); the answer's Location is where the content goes.</summary>
		void _Initiate(Call call, JObject target)
		{
			target["modifiedTime"] = call.Json["modifiedTime"];
			call.Context.Response.RedirectLocation = call.Origin + "/upload/drive/v3/files?uploadType=resumable&upload_id=" + NewSession(target).Id;
			call.SendEmpty(200);
		}

		/// <summary>A resumable upload's content, in one piece, stored with the metadata's modifiedTime.</summary>
		void _Upload(Call call, Session session)
		{
			if (session == null)
				throw Error(404, "notFound", "No such upload.");
			string path = session.Target["id"] != null ? _Existing((string)session.Target["id"]) : (string)session.Target["path"];
			Store.Write(path, call.Body, ParseTime(session.Target["modifiedTime"]));
			EndSession(session, null, null);
			call.Send(200, _Resource(path));
		}

		JObject _Resource(string path)
		{
			bool folder = Store.IsFolder(path);
			JObject resource = new JObject { ["id"] = Store.IdOf(path), ["name"] = path == "" ? "My Drive" : ItemStore.NameOf(path),
				["mimeType"] = folder ? FolderType : "application/octet-stream", ["modifiedTime"] = Time(Store.Modified(path), true), ["trashed"] = false };
			if (path != "")
				resource["parents"] = new JArray(Store.IdOf(ItemStore.ParentOf(path)));
			if (!folder)
				resource["size"] = Store.Size(path).ToString();
			return resource;
		}
	}
}
