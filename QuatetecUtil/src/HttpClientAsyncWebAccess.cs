using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Quatetec.Util
{
	/// <summary>
	/// Every instance shares one HttpClient with a 30 second timeout. The last exception, status
	/// code and error body are kept per instance, so one instance should not run overlapping
	/// requests.
	/// </summary>
	public class HttpClientAsyncWebAccess : IAsyncWebAccess
	{
		// Maps HttpRequestHeader enum names to the header names as they are sent on the wire.
		private static readonly Dictionary<string, string> _headerNameMap = _BuildHeaderNameMap();

		/// <summary>
		/// This is static, so all instances share connection pooling and the timeout.
		/// </summary>
		static readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };
		private Exception _lastException;
		private bool _throwExceptions;

		/// <summary>True when the last operation was cancelled.</summary>
		public bool LastWasCancelled { get { return _lastException is OperationCanceledException; } }

		/// <summary>The exception that failed the last operation, or null.</summary>
		public Exception LastError { get { return (_lastException is OperationCanceledException) ? null : _lastException; } }
		public bool HasLastSucceeded() { return _lastException == null; }
		public bool HasLastFailed() { return _lastException != null; }

		/// <summary>HTTP status code of the last request (0 if never got a response).</summary>
		public HttpStatusCode LastStatusCode { get { return _lastStatusCode; } }

		/// <summary>Response body of the last failed request (null unless it failed and reading the body succeeded).</summary>
		public string LastErrorBody { get { return _lastErrorBody; } }

		private HttpStatusCode _lastStatusCode;
		private string _lastErrorBody;

		/// <summary>Optional diagnostic sink: (sender, message). Lets the app log failing HTTP responses.</summary>
		public static Action<string, string> Logger;

		/// <summary>
		/// When this is false, failures are swallowed, the method returns null, and callers must
		/// check HasLastFailed.
		/// </summary>
		public HttpClientAsyncWebAccess(bool throwExceptions = true)
		{
			_throwExceptions = throwExceptions;
		}

		void _BeginRequest()
		{
			// This resets the state before each request, so LastStatusCode is 0 until a response
			// arrives.
			_lastException = null;
			_lastStatusCode = (HttpStatusCode)0;
			_lastErrorBody = null;
		}

		/// <summary>Builds the enum-name -> wire-name map by letting a WebHeaderCollection
		/// name each HttpRequestHeader value.</summary>
		static Dictionary<string, string> _BuildHeaderNameMap()
		{
			Dictionary<string, string> map = new Dictionary<string, string>();
			WebHeaderCollection test = new WebHeaderCollection();
			foreach (HttpRequestHeader header in Enum.GetValues(typeof(HttpRequestHeader)))
			{
				try
				{
					test.Clear();
					// Assigning the header lets WebHeaderCollection report the name it actually
					// sends. Enum values it rejects are skipped by the empty catch.
					test[header] = "";                 // canonicalizes the name
					string key = test.GetKey(0);       // what .NET will actually send
					string canonical = header.ToString();
					// Only names that differ are stored, so ContentType becomes Content-Type.
					if (key != null && key != canonical)
						map[canonical] = key;            // enum name -> wire name
				}
				catch { }
			}
			return map;
		}

		/// <summary>
		/// The environment variable QUATETEC_HOST_MAP ("https://api.dropboxapi.com=http://127.0.0.1:8181,...")
		/// sends requests for the origins it names to other hosts, e.g. stand-in servers for tests.
		/// When it is unset, URLs are used as they are.
		/// </summary>
		static Uri _MapUri(string url)
		{
			foreach (string pair in (Environment.GetEnvironmentVariable("QUATETEC_HOST_MAP") ?? "").Split(','))
			{
				string[] fromTo = pair.Split(new[] { '=' }, 2);
				if (fromTo.Length == 2 && url.StartsWith(fromTo[0] + "/", StringComparison.OrdinalIgnoreCase))
					return new Uri(fromTo[1] + url.Substring(fromTo[0].Length));
			}
			return new Uri(url);
		}

		/// <summary>The caller's content type under "ContentType" or "Content-Type", else text/plain.</summary>
		static string _ContentType(Dictionary<string, string> headers)
		{
			return headers != null && headers.ContainsKey(HttpRequestHeader.ContentType.ToString()) ? headers[HttpRequestHeader.ContentType.ToString()] :
				(headers != null && headers.ContainsKey("Content-Type") ? headers["Content-Type"] : "text/plain");
		}

		static string _MapHeaderName(string name)
		{
			string mapped;
			// Unknown names pass through unchanged, so callers may use raw header names.
			return _headerNameMap.TryGetValue(name, out mapped) ? mapped : name;
		}


		/// <summary>
		/// A cancelled cancellationToken ends the request; LastWasCancelled then reports it.
		/// </summary>
		public async Task<string> _RequestStringAsync(HttpMethod method, string url, string data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			string result = null;
			_BeginRequest();

			try
			{
				string contentType = _ContentType(headers);

				HttpRequestMessage message = new HttpRequestMessage(method, _MapUri(url));
				// Start from an empty header set before adding the caller's headers.
				message.Headers.Clear();

				if (headers != null)
					foreach (KeyValuePair<string, string> h in headers)
					{
						// Skip Content-Type here: it is set on the content by StringContent below.
						string headerName = _MapHeaderName(h.Key);
						if (headerName == "Content-Type")
							continue;
						// TryAddWithoutValidation fails silently, and content headers added here
						// are dropped.
						message.Headers.TryAddWithoutValidation(headerName, h.Value);
					}

				// StringContent takes the bare media type and adds the charset of its UTF-8 body itself.
				if (data != null)
					message.Content = new StringContent(data, Encoding.UTF8, MediaTypeHeaderValue.Parse(contentType).MediaType);

				HttpResponseMessage response = await _httpClient.SendAsync(message, cancellationToken);
				_lastStatusCode = response.StatusCode;
				// The body is read before the status check, so failed responses return their body
				// when exceptions are off.
				result = await response.Content.ReadAsStringAsync();

				// Keep and log the body of a failed response so callers can inspect the error details.
				if (!response.IsSuccessStatusCode)
				{
					_lastErrorBody = result;
					_LogHttpError(method, url, response, result);
				}

				// This throws HttpRequestException after the error body is stored and logged.
				response.EnsureSuccessStatusCode();
			}
			catch (Exception ex)
			{
				_lastException = ex;
				if (_throwExceptions) throw;
			}

			return result;
		}

		private static void _LogHttpError(HttpMethod method, String url, HttpResponseMessage response, String body)
		{
			if (Logger == null)
				return;
			// The body is truncated to 1000 characters. The count shown is the string length, not
			// a byte count.
			String bodyText = body == null ? "(null)" : (body.Length == 0 ? "(empty)" : (body.Length > 1000 ? body.Substring(0, 1000) + " ...[truncated, " + body.Length + " bytes]" : body));
			// Response headers are logged only when the body is empty.
			String extraHeaders = string.IsNullOrEmpty(body) ? " — response headers: " + _DescribeResponseHeaders(response) : "";
			Logger("AsyncWebAccess", method + " " + url + " => " + (int)response.StatusCode + " " + response.StatusCode + " — body: " + bodyText + extraHeaders);
		}

		private static String _DescribeResponseHeaders(HttpResponseMessage response)
		{
			try
			{
				StringBuilder sb = new StringBuilder();
				_AppendHeaders(sb, response.Headers);
				if (response.Content != null)
					_AppendHeaders(sb, response.Content.Headers);
				if (sb.Length == 0)
					return "(none)";
				// The header dump is capped at 800 characters. Any failure while reading gives
				// "(unreadable)" so logging never throws.
				return sb.Length > 800 ? sb.ToString(0, 800) + " ...[truncated]" : sb.ToString();
			}
			catch (Exception)
			{
				return "(unreadable)";
			}
		}

		private static void _AppendHeaders(StringBuilder sb, System.Net.Http.Headers.HttpHeaders headers)
		{
			foreach (KeyValuePair<String, IEnumerable<String>> h in headers)
			{
				if (h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
					continue; // cookies are not logged
				if (sb.Length > 0) sb.Append("; ");
				sb.Append(h.Key).Append('=').Append(string.Join(",", h.Value));
			}
		}


		public async Task<Stream> _RequestStreamAsync(HttpMethod method, string url, string data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			Stream result = null;
			_BeginRequest();

			try
			{
				// This mirrors _RequestStringAsync.
				string contentType = _ContentType(headers);

				HttpRequestMessage message = new HttpRequestMessage(method, _MapUri(url));
				// Start from an empty header set before adding the caller's headers.
				message.Headers.Clear();

				if (headers != null)
					foreach (KeyValuePair<string, string> h in headers)
					{
						// Skip Content-Type here: it is set on the content by StringContent below.
						string headerName = _MapHeaderName(h.Key);
						if (headerName == "Content-Type")
							continue;
						message.Headers.TryAddWithoutValidation(headerName, h.Value);
					}

				if (data != null)
					message.Content = new StringContent(data, Encoding.UTF8, MediaTypeHeaderValue.Parse(contentType).MediaType);

				HttpResponseMessage response = await _httpClient.SendAsync(message, cancellationToken);
				_lastStatusCode = response.StatusCode;
				if (!response.IsSuccessStatusCode)
				{
					// The body is read only on failure, and the stream is opened only after
					// EnsureSuccessStatusCode passes. The caller owns the returned stream.
					string body = await response.Content.ReadAsStringAsync();
					_lastErrorBody = body;
					_LogHttpError(method, url, response, body);
				}
				response.EnsureSuccessStatusCode();

				result = await response.Content.ReadAsStreamAsync();
			}
			catch (Exception ex)
			{
				_lastException = ex;
				if (_throwExceptions) throw;
			}

			return result;
		}

		private void _SetHeaders(HttpRequestMessage message, Dictionary<string, string> headers)
		{
			string contentType = _ContentType(headers);

			// Start from an empty header set before adding the caller's headers.
			// Mirrors _RequestStringAsync.
			message.Headers.Clear();

			if (headers != null)
				foreach (KeyValuePair<string, string> h in headers)
				{
					// Content-Type and Content-Range are content headers and are applied
					// to Content.Headers below, not to the request message.
					string headerName = _MapHeaderName(h.Key);
					if (headerName == "Content-Type" || headerName == "Content-Range")
						continue;
					message.Headers.TryAddWithoutValidation(headerName, h.Value);
				}

			// Content headers can only be set when there is content. Without a body, Content-Type
			// and Content-Range are dropped.
			if (message.Content != null)
			{
				// MediaTypeHeaderValue.Parse throws on a malformed value.
				message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
				// Content-Range describes the payload, so it must live on Content.Headers, not
				// the request message.
				string contentRange = headers != null && headers.ContainsKey(HttpRequestHeader.ContentRange.ToString()) ? headers[HttpRequestHeader.ContentRange.ToString()] :
					(headers != null && headers.ContainsKey("Content-Range") ? headers["Content-Range"] : null);
				if (contentRange != null)
					message.Content.Headers.TryAddWithoutValidation("Content-Range", contentRange);
			}
		}

		public async Task<string> _UploadDataAsync(HttpMethod method, string url, Stream data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			string result = null;
			_BeginRequest();

			try
			{
				HttpRequestMessage message = new HttpRequestMessage(method, _MapUri(url));
				if (data != null) message.Content = new StreamContent(data);
				// Content must be attached before _SetHeaders, which writes to
				// message.Content.Headers.
				_SetHeaders(message, headers);

				HttpResponseMessage response = await _httpClient.SendAsync(message, cancellationToken);
				_lastStatusCode = response.StatusCode;
				result = await response.Content.ReadAsStringAsync();
				if (!response.IsSuccessStatusCode)
				{
					_lastErrorBody = result;
					_LogHttpError(method, url, response, result);
				}
				response.EnsureSuccessStatusCode();
			}
			catch (Exception ex)
			{
				_lastException = ex;
				if (_throwExceptions) throw;
			}

			return result;
		}

		public async Task<(string, string)> _InitiateResumableAsync(HttpMethod method, string url, string data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			string body = null;
			string location = null;
			_BeginRequest();

			try
			{
				string contentType = _ContentType(headers);

				HttpRequestMessage message = new HttpRequestMessage(method, _MapUri(url));
				// Start from an empty header set before adding the caller's headers.
				message.Headers.Clear();

				if (headers != null)
					foreach (KeyValuePair<string, string> h in headers)
					{
						// Skip Content-Type here: it is set on the content by StringContent below.
						string headerName = _MapHeaderName(h.Key);
						if (headerName == "Content-Type")
							continue;
						message.Headers.TryAddWithoutValidation(headerName, h.Value);
					}

				if (data != null)
					message.Content = new StringContent(data, Encoding.UTF8, MediaTypeHeaderValue.Parse(contentType).MediaType);

				HttpResponseMessage response = await _httpClient.SendAsync(message, cancellationToken);
				_lastStatusCode = response.StatusCode;
				body = await response.Content.ReadAsStringAsync();
				// Keep and log the body of a failed response so callers can inspect the error details.
				if (!response.IsSuccessStatusCode)
				{
					_lastErrorBody = body;
					_LogHttpError(method, url, response, body);
				}
				response.EnsureSuccessStatusCode();

				// The Location header is read only after a success status, and is null when it is
				// absent.
				location = response.Headers.Location?.ToString();
			}
			catch (Exception ex)
			{
				_lastException = ex;
				if (_throwExceptions) throw;
			}

			// When exceptions are off and the request fails, this returns (null, null) or (body,
			// null).
			return (body, location);
		}

		public async Task DownloadFileAsync(string url, string filePath, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			Stream webStream = await _RequestStreamAsync(HttpMethod.Get, url, null, headers, cancellationToken);
			if (webStream != null)
			{
				try
				{
					// GetDirectoryName returns null for a root path, which makes CreateDirectory
					// throw into the catch.
					Directory.CreateDirectory(Path.GetDirectoryName(filePath));
					// Any existing file is overwritten. The streams are closed also when the copy
					// throws.
					using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
						await webStream.CopyToAsync(fileStream, 81920, cancellationToken);
				}
				catch (Exception ex)
				{
					_lastException = ex;
					if (_throwExceptions) throw;
				}
				finally
				{
					webStream.Close();
				}
			}
		}

		public async Task<string> GetAsync(string url, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _RequestStringAsync(HttpMethod.Get, url, null, headers, cancellationToken);
		}

		public async Task<string> PostAsync(string url, string data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _RequestStringAsync(HttpMethod.Post, url, data, headers, cancellationToken);
		}

		public async Task<string> PostDataAsync(string url, Stream data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _UploadDataAsync(HttpMethod.Post, url, data, headers, cancellationToken);
		}

		public async Task<string> PutDataAsync(string url, Stream data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _UploadDataAsync(HttpMethod.Put, url, data, headers, cancellationToken);
		}

		public async Task<string> PatchAsync(string url, string data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _RequestStringAsync(new HttpMethod("PATCH"), url, data, headers, cancellationToken);
		}

		public async Task<string> PatchDataAsync(string url, Stream data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _UploadDataAsync(new HttpMethod("PATCH"), url, data, headers, cancellationToken);
		}

		public async Task<string> DeleteAsync(string url, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _RequestStringAsync(HttpMethod.Delete, url, null, headers, cancellationToken);
		}

		public async Task<string> PropfindAsync(string url, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			// An empty string body still creates content with Content-Type text/plain.
			return await _RequestStringAsync(new HttpMethod("PROPFIND"), url, "", headers, cancellationToken);
		}

		public async Task<string> MkcolAsync(string url, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _RequestStringAsync(new HttpMethod("MKCOL"), url, null, headers, cancellationToken);
		}

		public async Task<string> MoveAsync(string url, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _RequestStringAsync(new HttpMethod("MOVE"), url, null, headers, cancellationToken);
		}

		public async Task<string> PutDataAsync(string url, byte[] data, Dictionary<string, string> headers, CancellationToken cancellationToken)
		{
			return await _UploadDataAsync(HttpMethod.Put, url, new MemoryStream(data), headers, cancellationToken);
		}

	}
}
