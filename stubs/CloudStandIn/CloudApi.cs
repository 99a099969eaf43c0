// Part of CloudStandIn, the stand-in cloud server for tests (see Program.cs): what its three REST APIs share.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
	/// <summary>An upload in parts: the bytes gather until the upload ends.</summary>
	class Session
	{
		public string Id;
		public JObject Target;
		public readonly MemoryStream Data = new MemoryStream();

		public void Append(byte[] data) { Data.Write(data, 0, data.Length); }
	}


	abstract class CloudApi
	{
		protected ItemStore Store;
		Server _server;
		readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

		public void Init(Server server, ItemStore store)
		{
			_server = server;
			Store = store;
		}

		/// <summary>The name of the service's tokens and folder.</summary>
		public abstract string Service { get; }
		public abstract bool Handles(string path);
		public abstract void Handle(Call call);
		/// <summary>An error answer in this API's form.</summary>
		protected abstract HttpError Error(int status, string code, string message);

		/// <summary>A call without a valid bearer token of this service gets a 401.</summary>
		protected void Authorize(Call call)
		{
			string problem = _server.CheckToken(call.Header("Authorization"), Service);
			if (problem != null)
				throw Error(401, problem + "_access_token", "The access token is " + problem + ".");
		}

		protected static string Time(DateTime utc, bool withFraction)
		{
			return utc.ToString(withFraction ? "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		}

		/// <summary>A time the caller sent (ISO 8601, UTC unless it says otherwise), or null for none.</summary>
		protected static DateTime? ParseTime(JToken value)
		{
			if (value == null || value.Type == JTokenType.Null)
				return null;
			return DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
		}

		/// <summary>Moves and/or renames an item (a null name keeps it); returns its new path.</summary>
		protected string Move(string path, string parent, string name, string conflictCode)
		{
			if (!Store.IsFolder(parent))
				throw Error(400, "not_folder", "The new parent is not a folder.");
			string target = ItemStore.Join(parent, name ?? ItemStore.NameOf(path));
			if (target != path)
			{
				if (Store.Exists(target))
					throw Error(409, conflictCode, "The name is taken.");
				Store.Move(path, target);
			}
			return target;
		}

		protected Session NewSession(JObject target)
		{
			Session session = new Session { Id = Server.NewToken(), Target = target };
			return _sessions[session.Id] = session;
		}

		protected Session GetSession(string id)
		{
			Session session;
			return id != null && _sessions.TryGetValue(id, out session) ? session : null;
		}

		/// <summary>Ends a session; with a path, its bytes become that file.</summary>
		protected void EndSession(Session session, string path, DateTime? modified)
		{
			_sessions.Remove(session.Id);
			if (path != null)
				Store.Write(path, session.Data.ToArray(), modified);
		}
	}
}
