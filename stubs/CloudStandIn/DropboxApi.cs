// Part of CloudStandIn, the stand-in cloud server for tests (see Program.cs): Dropbox's API v2 as ServiceDropbox
// calls it. Items are named by path ("" is the top folder, else "/a/b") or by "id:..." id.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
	class DropboxApi : CloudApi
	{
		public override string Service => "dropbox";
		public override bool Handles(string path) { return path.StartsWith("/2/"); }

		protected override HttpError Error(int status, string code, string message)
		{
			return new HttpError(status, new JObject { ["error_summary"] = code + "/: " + message, ["error"] = new JObject { [".tag"] = code } });
		}

		public override void Handle(Call call)
		{
			Authorize(call);
			// The content endpoints take their arguments in a header, the others in the body.
			JObject arg = call.Path.StartsWith("/2/files/upload") || call.Path == "/2/files/download" ? Call.ParseJson(call.Header("Dropbox-API-Arg")) : call.Json;
			// Most endpoints name an existing item in "path"; upload and create_folder_v2 name a new one.
			string path = null;
			if (arg["path"] != null && call.Path != "/2/files/upload" && call.Path != "/2/files/create_folder_v2")
				path = _Existing((string)arg["path"], call.Path == "/2/files/delete_v2" ? "path_lookup" : "path");
			Session session;
			switch (call.Path)
			{
				case "/2/users/get_current_account":
					call.Send(200, new JObject { ["name"] = new JObject { ["display_name"] = Server.AccountName }, ["email"] = Server.AccountEmail });
					return;
				case "/2/files/list_folder":
					_List(call, path);
					return;
				case "/2/files/get_metadata":
					call.Send(200, _Metadata(path, true));
					return;
				case "/2/files/create_folder_v2":
					path = _Path((string)arg["path"]);
					if (Store.Exists(path))
						throw Error(409, "path/conflict/folder", "Something exists at /" + path);
					Store.CreateFolder(path);
					call.Send(200, new JObject { ["metadata"] = _Metadata(path, false) });
					return;
				case "/2/files/delete_v2":
					JObject deleted = _Metadata(path, true);
					Store.Delete(path);
					call.Send(200, new JObject { ["metadata"] = deleted });
					return;
				case "/2/files/move_v2":
					string to = _Path((string)arg["to_path"]);
					path = Move(_Existing((string)arg["from_path"], "from_lookup"), ItemStore.ParentOf(to), ItemStore.NameOf(to), "to/conflict");
					call.Send(200, new JObject { ["metadata"] = _Metadata(path, true) });
					return;
				case "/2/files/upload":
					_Commit(call, arg, null);
					return;
				case "/2/files/upload_session/start":
					session = NewSession(null);
					session.Append(call.Body);
					call.Send(200, new JObject { ["session_id"] = session.Id });
					return;
				case "/2/files/upload_session/append_v2":
					_Session(arg["cursor"]).Append(call.Body);
					call.Send(200, JValue.CreateNull());
					return;
				case "/2/files/upload_session/finish":
					session = _Session(arg["cursor"]);
					session.Append(call.Body);
					_Commit(call, (JObject)arg["commit"], session);
					return;
				case "/2/files/download":
					call.Send(200, "application/octet-stream", System.IO.File.ReadAllBytes(Store.Full(path)));
					return;
			}
			throw Error(404, "not_found", "Unknown endpoint " + call.Path);
		}

		string _Path(string value)
		{
			if (value == null || (value != "" && !value.StartsWith("/")))
				throw Error(400, "malformed_path", "Not a path: " + value);
			return value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Aggregate("", ItemStore.Join);
		}

		/// <summary>The store path of an existing item named by path or id, else a 409 "(error)/not_found".</summary>
		string _Existing(string value, string error)
		{
			string path = value != null && value.StartsWith("id:") ? Store.PathOf(value) : _Path(value);
			if (path == null || !Store.Exists(path))
				throw Error(409, error + "/not_found", "Nothing at " + value);
			return path;
		}

		void _List(Call call, string folder)
		{
			if (!Store.IsFolder(folder))
				throw Error(409, "path/not_folder", "Not a folder: /" + folder);
			// All in one page, so has_more is false and no cursor is needed.
			call.Send(200, new JObject { ["entries"] = new JArray(Store.Children(folder).Select(c => _Metadata(c, true))), ["has_more"] = false });
		}

		Session _Session(JToken cursor)
		{
			Session session = GetSession((string)cursor?["session_id"]);
			if (session == null)
				throw Error(409, "lookup_failed/not_found", "No such upload session.");
			if ((long?)cursor["offset"] != session.Data.Length)
				throw Error(409, "lookup_failed/incorrect_offset", "The session holds " + session.Data.Length + " bytes.");
			return session;
		}

		/// <summary>Stores the body, or a session's bytes, at commit.path with commit.client_modified; an existing
		/// file is replaced only in mode "overwrite". Missing folders are made.</summary>
		void _Commit(Call call, JObject commit, Session session)
		{
			string value = (string)commit["path"];
			string path = value != null && value.StartsWith("id:") ? _Existing(value, "path") : _Path(value);
			if (Store.IsFolder(path) || (Store.Exists(path) && (string)commit["mode"] != "overwrite"))
				throw Error(409, "path/conflict/file", "Something exists at /" + path);
			DateTime? modified = ParseTime(commit["client_modified"]);
			if (session != null)
				EndSession(session, path, modified);
			else
				Store.Write(path, call.Body, modified);
			call.Send(200, _Metadata(path, false));
		}

		/// <summary>An item's metadata, with ".tag" only where Dropbox gives it (listings, moves, deletes).</summary>
		JObject _Metadata(string path, bool withTag)
		{
			bool folder = Store.IsFolder(path);
			JObject metadata = withTag ? new JObject { [".tag"] = folder ? "folder" : "file" } : new JObject();
			metadata["name"] = ItemStore.NameOf(path);
			metadata["path_lower"] = "/" + path.ToLowerInvariant();
			metadata["path_display"] = "/" + path;
			metadata["id"] = Store.IdOf(path);
			if (!folder)
			{
				metadata["client_modified"] = Time(Store.Modified(path), false);
				metadata["size"] = Store.Size(path);
			}
			return metadata;
		}
	}
}
