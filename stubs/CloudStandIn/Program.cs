// CloudStandIn: a stand-in for the Dropbox, Google Drive, OneDrive (Microsoft Graph) and MagentaCLOUD hosts,
// for tests and local runs, written from what the app's services (QuatetecCloud) send and read. It keeps
// the files under <dataDir>, one tree per service, and signs in at once, without a user.
//   mono CloudStandIn.exe <port> <dataDir> [<webdavUrl> [<tokenLifetimeSeconds>]]
// <webdavUrl> (http://login:appPassword@host:port) is what MagentaCLOUD's login flow hands out; without it,
// that flow answers 404. Access tokens live <tokenLifetimeSeconds> (3600). QUATETEC_HOST_MAP (see
// HttpClientAsyncWebAccess) sends the app here; its value is printed at start. The APIs' paths are distinct.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: CloudStandIn.exe <port> <dataDir> [<webdavUrl> [<tokenLifetimeSeconds>]]");
				return 2;
			}
			string origin = "http://127.0.0.1:" + int.Parse(args[0]);
			string[] hosts = { "www.dropbox.com", "api.dropboxapi.com", "content.dropboxapi.com", "accounts.google.com", "www.googleapis.com",
				"content.googleapis.com", "login.microsoftonline.com", "graph.microsoft.com", "magentacloud.de" };
			Console.WriteLine("QUATETEC_HOST_MAP=" + string.Join(",", hosts.Select(h => "https://" + h + "=" + origin)));
			new Server(Path.GetFullPath(args[1]), args.Length > 2 && args[2] != "" ? new Uri(args[2]) : null, args.Length > 3 ? int.Parse(args[3]) : 3600).Run(origin + "/");
			return 0;
		}
	}


	/// <summary>A token the stand-in issued, or (not kept on disk) an authorization code.</summary>
	class Grant
	{
		public string Service, ClientId, RedirectUri, Challenge, Scope;
		public bool Refresh;
		public DateTime Expires;
	}


	/// <summary>What is kept on disk besides the files: tokens, and per service id -> path.</summary>
	class State
	{
		public Dictionary<string, Grant> Tokens = new Dictionary<string, Grant>();
		public Dictionary<string, Dictionary<string, string>> Ids = new Dictionary<string, Dictionary<string, string>>();
	}


	class Server
	{
		public const string AccountEmail = "user@example.com", AccountName = "Stand-in User";

		readonly string _stateFile;
		readonly State _state;
		readonly Uri _webdav;
		readonly int _tokenLifetime;
		readonly Dictionary<string, Grant> _codes = new Dictionary<string, Grant>();
		// MagentaCLOUD login flows: poll token -> whether its login page was opened
		readonly Dictionary<string, bool> _flows = new Dictionary<string, bool>();
		readonly CloudApi[] _apis;

		public Server(string dataDir, Uri webdav, int tokenLifetime)
		{
			_stateFile = Path.Combine(dataDir, ".state.json");
			_state = File.Exists(_stateFile) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(_stateFile)) : new State();
			_webdav = webdav;
			_tokenLifetime = tokenLifetime;
			_apis = new CloudApi[] { new DropboxApi(), new DriveApi(), new GraphApi() };
			foreach (CloudApi api in _apis)
			{
				if (!_state.Ids.ContainsKey(api.Service))
					_state.Ids[api.Service] = new Dictionary<string, string>();
				api.Init(this, new ItemStore(Path.Combine(dataDir, api.Service), _state.Ids[api.Service], api.Service == "dropbox" ? "id:" : ""));
			}
		}

		public void Run(string prefix)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine("listening on " + prefix);
			// One request at a time, so the stores need no locking.
			while (true)
				try
				{
					Call call = new Call(listener.GetContext());
					try
					{
						_Route(call);
					}
					catch (Exception e)
					{
						call.Send((e as HttpError)?.Status ?? 500, (e as HttpError)?.Body ?? new JObject { ["error"] = e.ToString() });
					}
					File.WriteAllText(_stateFile, JsonConvert.SerializeObject(_state));
					Console.WriteLine(call.Method + " " + call.Context.Request.RawUrl + " -> " + call.Status);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.Message); // e.g. the client went away
				}
		}

		void _Route(Call call)
		{
			switch (call.Path)
			{
				case "/oauth2/authorize": _Authorize(call, "dropbox"); return;
				case "/o/oauth2/auth": _Authorize(call, "google"); return;
				case "/common/oauth2/v2.0/authorize": _Authorize(call, "microsoft"); return;
				case "/oauth2/token": _Token(call, "dropbox"); return;
				case "/o/oauth2/token": _Token(call, "google"); return;
				case "/common/oauth2/v2.0/token": _Token(call, "microsoft"); return;
			}
			if (call.Path == "/index.php/login/v2" || call.Path.StartsWith("/login/v2/"))
				_MagentaLogin(call);
			else
				(_apis.FirstOrDefault(a => a.Handles(call.Path)) ?? throw new HttpError(404, new JObject { ["error"] = "no such endpoint" })).Handle(call);
		}

		public static string NewToken()
		{
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>Approves at once: redirects to redirect_uri with a code and the state. For Dropbox, whose
		/// redirect_uri is the vendor's relay, to where the relay would go: the forward_uri in the state.</summary>
		void _Authorize(Call call, string service)
		{
			NameValueCollection q = call.Query;
			string target = q["redirect_uri"], state = q["state"], code = NewToken();
			if (q["client_id"] == null || q["response_type"] != "code" || target == null || (q["code_challenge_method"] ?? "S256") != "S256")
				throw new HttpError(400, new JObject { ["error"] = "invalid_request" });
			_codes[code] = new Grant { Service = service, ClientId = q["client_id"], RedirectUri = target, Challenge = q["code_challenge"],
				Scope = q["scope"], Expires = DateTime.UtcNow.AddMinutes(10) };
			if (service == "dropbox" && state != null)
				target = HttpUtility.ParseQueryString(state)["forward_uri"] ?? target;
			call.Redirect(target + (target.Contains("?") ? "&" : "?") + "code=" + code + (state != null ? "&state=" + Uri.EscapeDataString(state) : ""));
		}

		/// <summary>The grants authorization_code (client, redirect_uri and PKCE must match) and refresh_token
		/// (one this stand-in issued to the service).</summary>
		void _Token(Call call, string service)
		{
			NameValueCollection form = call.Form;
			Grant code = null, refresh;
			string refreshToken = form["refresh_token"] ?? "";
			if (form["grant_type"] == "authorization_code")
			{
				if (_codes.TryGetValue(form["code"] ?? "", out code))
					_codes.Remove(form["code"]); // a code serves once
				if (code == null || code.Service != service || code.Expires < DateTime.UtcNow || code.ClientId != form["client_id"]
					|| code.RedirectUri != form["redirect_uri"] || (code.Challenge != null && code.Challenge != _S256(form["code_verifier"])))
					throw _InvalidGrant("code, client, redirect_uri or code_verifier do not match");
				refreshToken = NewToken();
				_state.Tokens[refreshToken] = new Grant { Service = service, Refresh = true, Expires = DateTime.MaxValue };
			}
			else if (form["grant_type"] != "refresh_token")
				throw new HttpError(400, new JObject { ["error"] = "unsupported_grant_type" });
			else if (!_state.Tokens.TryGetValue(refreshToken, out refresh) || !refresh.Refresh || refresh.Service != service)
				throw _InvalidGrant("unknown refresh token");
			string access = NewToken();
			_state.Tokens[access] = new Grant { Service = service, Expires = DateTime.UtcNow.AddSeconds(_tokenLifetime) };
			JObject answer = new JObject { ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = _tokenLifetime };
			// A refresh answer has no new refresh token: the caller keeps the one it has.
			if (code != null)
				answer["refresh_token"] = refreshToken;
			if (!string.IsNullOrEmpty(code?.Scope))
				answer["scope"] = code.Scope;
			call.Send(200, answer);
		}

		static HttpError _InvalidGrant(string description)
		{
			return new HttpError(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = description });
		}

		static string _S256(string verifier)
		{
			using (SHA256 sha = SHA256.Create())
				return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		/// <summary>Null for a valid bearer token of the service, else "invalid" or "expired".</summary>
		public string CheckToken(string authorization, string service)
		{
			Grant grant = null;
			if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
				|| !_state.Tokens.TryGetValue(authorization.Substring(7).Trim(), out grant) || grant.Refresh || grant.Service != service)
				return "invalid";
			return grant.Expires <= DateTime.UtcNow ? "expired" : null;
		}

		/// <summary>MagentaCLOUD's login flow: the start gives a poll endpoint and a login URL; the poll answers
		/// 404 until that URL was opened, then once the WebDAV server, login name and app password.</summary>
		void _MagentaLogin(Call call)
		{
			// The poll sends its token in the body, the login URL carries it in the path; the start makes one.
			string token = call.Method == "POST" ? call.Form["token"] ?? NewToken() : call.Path.Substring(call.Path.LastIndexOf('/') + 1);
			if (_webdav != null && call.Method == "POST" && call.Path == "/index.php/login/v2")
			{
				_flows[token] = false;
				call.Send(200, new JObject { ["poll"] = new JObject { ["token"] = token, ["endpoint"] = call.Origin + "/login/v2/poll" },
					["login"] = call.Origin + "/login/v2/flow/" + token });
			}
			else if (call.Method == "GET" && call.Path.StartsWith("/login/v2/flow/") && _flows.ContainsKey(token))
			{
				_flows[token] = true;
				call.Send(200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Access granted. This window can be closed."));
			}
			else if (call.Method == "POST" && call.Path == "/login/v2/poll" && _flows.TryGetValue(token, out bool opened) && opened && _flows.Remove(token))
			{
				string[] user = _webdav.UserInfo.Split(new[] { ':' }, 2).Select(Uri.UnescapeDataString).ToArray();
				call.Send(200, new JObject { ["server"] = _webdav.Scheme + "://" + _webdav.Authority, ["loginName"] = user[0], ["appPassword"] = user.Length > 1 ? user[1] : "" });
			}
			else
				throw new HttpError(404, new JArray());
		}
	}


	/// <summary>An error answer: thrown by the handlers, sent by the request loop.</summary>
	class HttpError : Exception
	{
		public readonly int Status;
		public readonly JToken Body;

		public HttpError(int status, JToken body) : base(status + " " + body)
		{
			Status = status;
			Body = body;
		}
	}


	/// <summary>One request, read in full, and its answer.</summary>
	class Call
	{
		public readonly HttpListenerContext Context;
		public readonly string Method, Path;
		public readonly NameValueCollection Query;
		public readonly byte[] Body;
		public int Status;

		public Call(HttpListenerContext context)
		{
			Context = context;
			Method = context.Request.HttpMethod;
			// A '#' starts the fragment, which the real hosts never get (Mono's client sends it): cut it off.
			string[] url = context.Request.RawUrl.Split('#')[0].Split(new[] { '?' }, 2);
			Path = url[0];
			Query = HttpUtility.ParseQueryString(url.Length > 1 ? url[1] : "");
			using (MemoryStream body = new MemoryStream())
			{
				context.Request.InputStream.CopyTo(body);
				Body = body.ToArray();
			}
		}

		public string Origin { get { return "http://" + Context.Request.Url.Authority; } }
		public string Header(string name) { return Context.Request.Headers[name]; }
		public NameValueCollection Form { get { return HttpUtility.ParseQueryString(Encoding.UTF8.GetString(Body)); } }
		public JObject Json { get { return ParseJson(Encoding.UTF8.GetString(Body)); } }

		/// <summary>Parses a JSON object, leaving times as strings; no text gives {}.</summary>
		public static JObject ParseJson(string text)
		{
			using (JsonTextReader reader = new JsonTextReader(new StringReader(text ?? "")) { DateParseHandling = DateParseHandling.None })
				return string.IsNullOrWhiteSpace(text) ? new JObject() : (JObject)JToken.ReadFrom(reader);
		}

		public void Send(int status, JToken json)
		{
			// No quotes around the charset: Mono's ReadAsStringAsync throws on a quoted one.
			Send(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
		}

		public void Send(int status, string contentType, byte[] body)
		{
			Status = status;
			HttpListenerResponse response = Context.Response;
			response.StatusCode = status;
			if (body.Length > 0)
				response.ContentType = contentType;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}

		public void Redirect(string url)
		{
			Context.Response.RedirectLocation = url;
			SendEmpty(302);
		}

		public void SendEmpty(int status)
		{
			Send(status, "", new byte[0]);
		}
	}
}
