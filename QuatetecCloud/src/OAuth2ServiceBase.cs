using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;


using Quatetec.Util;
using Quatetec.AppBase;


namespace Quatetec.Cloud
{
	public abstract class OAuth2ServiceBase: ICloudServiceAsync, ICloudServiceAuthAsync
	{
		/// <summary>
		/// This single instance is static, so every service shares it. LastStatusCode and
		/// LastErrorBody are shared too.
		/// </summary>
		static internal readonly HttpClientAsyncWebAccess _webaccess = new HttpClientAsyncWebAccess(true);

		protected string _name, _clientId, _clientSecret, _discoveryUrl, _requestedScope, _redirectUrl, _forwardUri, _stateParam, _claims, _codeVerifier;
		protected IAuthCodeProvider _authCodeProvider;
        protected bool _useState, _useClaims, _isAuthorized, _isAuthorizing;
        protected string _responseType = "code";
        protected string _accessToken = "", _refreshToken = "";
        protected DateTime _accessTokenExpires = DateTime.MinValue, _refreshTokenExpires = DateTime.MinValue;
        protected OAuthState _oauthState;
		protected string _accountName = "";
		/// <summary>
		/// OAuth scope the provider actually granted, captured from the token response's "scope" member
		/// (RFC 6749 section 5.1). Empty if the provider does not report it.
		/// </summary>
		public string GrantedScope { get; private set; } = "";
		protected JObject _links;
        protected SettingsStore _settings, _secureSettings;
        protected string _settingName;
		protected Dictionary<string, string> _urls;
        protected Exception _lastAsyncException;


		public const string DEFAULT_REDIRECT_URL_DEV = "https://backend.vendor.example/dev/scripts/products/{{base_prod_id}}/extauth/v2";
		public const string DEFAULT_REDIRECT_URL_LIVE = "https://backend.vendor.example/scripts/products/{{base_prod_id}}/extauth/v2";


		protected OAuth2ServiceBase(string sName, string sClientId, string sClientSecret, bool bUseState = false, bool bUseClaims = false)
		{
			_name = sName;
			_clientId = sClientId;
			_clientSecret = sClientSecret;
			_useState = bUseState;
			_useClaims = bUseClaims;

			_urls = new Dictionary<string, string>();

			_settings = AppBase.AppBase.Singleton.Settings;
			_secureSettings = AppBase.AppBase.Singleton.SecureSettings;
			// Every settings key of this service starts with this name, so two services with the
			// same _name share stored tokens.
			_settingName = _name + "_TokenSecret";

			_oauthState = OAuthState.Null;
			string stored = _secureSettings.GetValue(_settingName, null);
			if (stored != null)
			{
				try{
					// If the stored value has fewer than two parts or the expiry settings cannot
					// be read, the empty catch leaves the service unauthorized with state Null.
					string[] vStored = stored.Split('&');
					LoadCredential(vStored);
					_accessTokenExpires = _settings.GetDateTimeValue(_settingName + "_AccessTokenExpires");
					_refreshTokenExpires = _settings.GetDateTimeValue(_settingName + "_RefreshTokenExpires");
					_accountName = _settings.GetValue(_settingName + "_AccountName", null) ?? "";
					GrantedScope = _settings.GetValue(_settingName + SETTINGS_SUFFIX_GRANTED_SCOPE, null) ?? "";
					_isAuthorized = true;
					_oauthState = OAuthState.Authorized;
				}catch(Exception){}
			}
		}


        protected virtual void LoadCredential(string[] vsClientCredentials)
        {
			_accessToken = vsClientCredentials[0];
			_refreshToken = vsClientCredentials[1];
		}


        protected void SetRedirectUrl(string sRedirectUrl)
        {
            _redirectUrl = sRedirectUrl;
        }


        protected void SetDefaultRedirectUrls(string baseProdid, bool useLocalLoopback=true, bool useSlash=true)
		{
			// The LIVE template is always used here. The placeholder is filled with the product
			// id.
			string prodBase = Txt.Format(DEFAULT_REDIRECT_URL_LIVE, "base_prod_id", baseProdid);
			if (useSlash)
				prodBase = prodBase + "/";
			prodBase = prodBase + "?servicename="+_name;
			_stateParam = "guid=" + AppBase.AppBase.Singleton.AppInstallationGUID + "&lang=" + AppBase.AppBase.Singleton.LanguageID;
			_redirectUrl = prodBase+"&command=save";
			if (useLocalLoopback)
			{
				LocalLoopbackCodeProvider codeProvider = new LocalLoopbackCodeProvider("127.0.0.1", 0, "https://www.vendor.example/thankyou-cloud");
				_forwardUri = codeProvider.RedirectUrl;
				_stateParam = _stateParam + "&forward_uri=" + _forwardUri;
				_authCodeProvider = codeProvider;
				// The loopback provider receives the state as its own query parameter, so state is
				// forced on here. As a result, the check below does not append _stateParam to the
				// redirect URL.
				_useState = true; // loopback codeProvider is a urischeme code provider
			}
			else
			{
				string getUrl = prodBase+"&command=get&guid="+AppBase.AppBase.Singleton.AppInstallationGUID;
				string resetUrl = prodBase+"&command=reset&guid="+AppBase.AppBase.Singleton.AppInstallationGUID;
				_authCodeProvider = new UrlPollingAuthCodeProvider(getUrl, resetUrl, UserAgent);
			}
			// Without a separate state parameter, the guid, language and any forward URI travel
			// inside the redirect URL instead.
			if (!_useState)
				_redirectUrl = _redirectUrl + "&" + _stateParam;
		}


		protected void Log(string sMessage)
		{
			AppBase.AppBase.Singleton.Logging.Log(_name, sMessage);
		}


		protected static string CreateCodeVerifier()
		{
			byte[] abCodeVerifierBytes = new byte[32];
			using(RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(abCodeVerifierBytes);
			}
			// Base64Url encode the verifier
			return Convert.ToBase64String(abCodeVerifierBytes).TrimEnd('=').Replace('+','-').Replace('/','_');
		}


		protected static string GetCodeVerifierHash(string sVerifier)
		{
			byte[] abCodeVerifierBytes = Encoding.UTF8.GetBytes(sVerifier);
			using(SHA256 sha256Hash = SHA256.Create())
			{
				abCodeVerifierBytes = sha256Hash.ComputeHash(abCodeVerifierBytes, 0, abCodeVerifierBytes.Length);
			}
			// Base64Url encode the verifier
			return Convert.ToBase64String(abCodeVerifierBytes).TrimEnd('=').Replace('+','-').Replace('/','_');
		}


		#region File operations
		public abstract Task<GetListCloudActionResult> GetListAsync(string folderID, CancellationToken cancellationToken);

		public abstract Task<FileCloudActionResult> CreateFileAsync(string sLocalFilePath, string sName, string sParentID, DateTime tModified, CancellationToken cancellationToken);

		public abstract Task<FileCloudActionResult> UpdateFileAsync(string sLocalFilePath, string sID, DateTime tModified, CancellationToken cancellationToken);

		public abstract Task<DownloadFileCloudActionResult> DownloadFileAsync(string sID, string sLocalFilePath, CancellationToken cancellationToken);

		public abstract Task<CloudActionResult> DeleteFileAsync(string sID, CancellationToken cancellationToken);

		public abstract Task<FileCloudActionResult> MoveFileAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken);

		public abstract Task<FolderCloudActionResult> CreateFolderAsync(string sFolderName, string sParentID, CancellationToken cancellationToken);

		public abstract Task<FolderCloudActionResult> MoveFolderAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken);

		public abstract Task<CloudActionResult> DeleteFolderAsync(string sID, CancellationToken cancellationToken);
		#endregion File operations


		#region ICloudServiceAsync
		public IAuthCodeProvider AuthCodeProvider
		{
			get
			{
				return _authCodeProvider;
			}
		}


		public string Name
		{
			get
			{
				return _name;
			}
		}


		public string DisplayName
		{
			get
			{
				if (ServiceFactory.AvailableServices.ContainsKey(_name))
					return ServiceFactory.AvailableServices[_name];
				else
					return _name;
			}
		}


		public virtual string RootFolderAlias
		{
			get
			{
				return "";
			}
		}


		public bool IsAuthorized
		{
			get
			{
				return _isAuthorized;
			}
		}


		public DateTime AccessTokenExpires
		{
			get
			{
				return this._accessTokenExpires;
			}
		}


		public DateTime RefreshTokenExpires
		{
			get
			{
				return this._refreshTokenExpires;
			}
		}


		/// <summary>
		/// Generic read-only identity of the connected account (e.g. e-mail). When unknown
		/// (e.g. account info not yet fetched), returning "" rather than null lets consumers call
		/// <c>AccountName.Length</c> unguarded.
		/// </summary>
		public string AccountName
		{
			get
			{
				// The null guard keeps the promise of never returning null, even if a subclass
				// sets _accountName to null.
				return _accountName ?? "";
			}
		}


		public string UserAgent
		{
			get
			{
				return AppBase.AppBase.Singleton.Manifest.AppBaseName + "/" + AppBase.AppBase.Singleton.AppBuild;
			}
		}
		

		public string RedirectUrl
		{
			get
			{
				return this._redirectUrl;
			}
		}


		/// <summary>
		/// True if the last ConnectAsync was aborted via CancellationToken (user cancel).
		/// </summary>
		public bool LastAsyncWasCancelled
		{
			get
			{
				// Only OperationCanceledException counts, and this includes TaskCanceledException
				// from the connect flow.
				return _lastAsyncException is OperationCanceledException;
			}
		}


		/// <summary>
		/// Last exception that occurred outside User cancellation. Null if none happened.
		/// </summary>
		public Exception LastAsyncError
		{
			get
			{
				// Cancellation is reported through LastAsyncWasCancelled, not as an error.
				if (_lastAsyncException is OperationCanceledException)
					return null;
				return _lastAsyncException;
			}
		}


		public virtual bool HasDedicatedAppFolder
		{
			get
			{
				return false;
			}
		}


		public OnlineState Availability
		{
			get
			{
				return OnlineStatus.GetOnlineState("", false);
			}
		}


		public virtual string GetWebFolderURL(string sFolderID)
		{
			return null;
		}


		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}
		#endregion ICloudServiceAsync


		#region ICloudServiceAsync(member)
		public async Task<DiagnosticCallResult> DiagnosticRefreshTokenAsync(CancellationToken cancellationToken)
		{
			// The placeholder stands until discovery has filled _urls. It stays in the result if
			// discovery itself throws.
			var result = new DiagnosticCallResult { Url = _urls.ContainsKey("authnz.oauth2.tokens") ? _urls["authnz.oauth2.tokens"] : "(token endpoint)", StartedUtc = DateTime.UtcNow };
			try
			{
				await PrepareDiscoveryAsync(cancellationToken);
				result.Url = _urls["authnz.oauth2.tokens"];
				await _DoRefreshTokenRequestAsync(cancellationToken);
				// The status codes come from the static web access object shared by all service
				// instances. They describe whatever request it ran last.
				result.StatusCode = (int)_webaccess.LastStatusCode;
				result.Body = "granted scope: " + (string.IsNullOrEmpty(GrantedScope) ? "(not reported)" : GrantedScope);
				result.Success = true;
			}
			catch (Exception ex)
			{
				result.StatusCode = (int)_webaccess.LastStatusCode;
				result.Body = _webaccess.LastErrorBody;
				result.Error = ex.Message;
				result.Success = false;
			}
			return result;
		}


		public async Task<DiagnosticCallResult> DiagnosticPutAsync(string url, byte[] content, CancellationToken cancellationToken)
		{
			var result = new DiagnosticCallResult { Url = url, StartedUtc = DateTime.UtcNow };
			try
			{
				await PrepareAsync(cancellationToken);
				// Diagnostic requests send the access token obtained by PrepareAsync. A refresh
				// failure there lands in the catch below.
				var headers = new Dictionary<string, string>
				{
					{ HttpRequestHeader.Authorization.ToString(), "Bearer " + _accessToken },
					{ HttpRequestHeader.ContentType.ToString(), "text/plain" },
				};
				string ret = await _webaccess.PutDataAsync(url, content, headers, cancellationToken);
				result.StatusCode = (int)_webaccess.LastStatusCode;
				result.Body = ret;
				result.Success = true;
			}
			catch (Exception ex)
			{
				result.StatusCode = (int)_webaccess.LastStatusCode;
				result.Body = _webaccess.LastErrorBody;
				result.Error = ex.Message;
				result.Success = false;
			}
			return result;
		}


		public async Task<DiagnosticCallResult> DiagnosticDeleteAsync(string url, CancellationToken cancellationToken)
		{
			var result = new DiagnosticCallResult { Url = url, StartedUtc = DateTime.UtcNow };
			try
			{
				await PrepareAsync(cancellationToken);
				var headers = new Dictionary<string, string>
				{
					{ HttpRequestHeader.Authorization.ToString(), "Bearer " + _accessToken },
				};
				string ret = await _webaccess.DeleteAsync(url, headers, cancellationToken);
				result.StatusCode = (int)_webaccess.LastStatusCode;
				result.Body = ret;
				result.Success = true;
			}
			catch (Exception ex)
			{
				result.StatusCode = (int)_webaccess.LastStatusCode;
				result.Body = _webaccess.LastErrorBody;
				result.Error = ex.Message;
				result.Success = false;
			}
			return result;
		}


		public async Task<DiagnosticCallResult> DiagnosticGetAsync(string url, CancellationToken cancellationToken)
		{
			var result = new DiagnosticCallResult { Url = url, StartedUtc = DateTime.UtcNow };
			try
			{
				await PrepareAsync(cancellationToken);
				var headers = new Dictionary<string, string>
				{
					{ HttpRequestHeader.Authorization.ToString(), "Bearer " + _accessToken },
				};
				string ret = await _webaccess.GetAsync(url, headers, cancellationToken);
				result.StatusCode = (int)_webaccess.LastStatusCode;
				result.Body = ret;
				result.Success = true;
			}
			catch (Exception ex)
			{
				result.StatusCode = (int)_webaccess.LastStatusCode;
				result.Body = _webaccess.LastErrorBody;
				result.Error = ex.Message;
				result.Success = false;
			}
			return result;
		}
		#endregion ICloudServiceAsync(member)


		#region ICloudServiceAuthAsync
		public virtual async Task<bool> ConnectAsync(ICloudServiceAuthUI authUI, CancellationToken cancellationToken)
		{
			await PrepareDiscoveryAsync(cancellationToken);
			// The polling slot is reset before the browser opens, so AwaitCode only sees a code
			// from this attempt.
			if (_authCodeProvider is UrlPollingAuthCodeProvider)
				await ((UrlPollingAuthCodeProvider)_authCodeProvider).ResetAsync(cancellationToken);
            _oauthState  = OAuthState.TemporaryCredentials;
			if (_useState && _authCodeProvider is UriSchemeAuthCodeProvider uriSchemeProvider)
			{
				// New CodeVerifier
				_stateParam = CreateCodeVerifier();
				uriSchemeProvider.ExpectedState = _stateParam;
			}
			string sUrl = BuildAuthorizationUrl();
			Log("RedirectUrl (unencoded): " + _redirectUrl);
			Log("Auth URL: " + sUrl);
			// The browser is opened before waiting. AwaitCode blocks until the code arrives, the
			// provider gives up, or the token is cancelled.
			authUI.OpenURL(sUrl);
            // _isAuthorizing suppresses the refresh and retired-client checks until
            // _Auth_FinishConnect clears it, which every path of the try below reaches.
            _isAuthorizing = true;
			try
			{
				string sCode = await _authCodeProvider.AwaitCode(cancellationToken);
				Log("AwaitCode returned: " + (sCode == null ? "(null)" : "code, " + sCode.Length + " chars"));
				if (sCode != null)
				{
					Log("Exchanging code for token...");
					await _Auth_ExchangeCodeForTokenAsync(sCode, cancellationToken);
					Log("Token exchange complete. IsAuthorized=" + _isAuthorized);
					return _isAuthorized;
				}
				else
				{
					_Auth_FinishConnect(false);
					return false;
				}
			}
			catch (Exception ex)
			{
				Log("ConnectAsync exception: " + ex.Message);
				// Any failure, including cancellation, deletes the stored token settings and
				// reports false. The exception is logged, not rethrown.
				_Auth_FinishConnect(false);
				return false;
			}
		}


		public virtual bool ProcessCallbackURL(string url)
		{
			return	_authCodeProvider is UriSchemeAuthCodeProvider && ((UriSchemeAuthCodeProvider)_authCodeProvider).ProcessCallbackURL(url);
		}


		public virtual void Disconnect()
		{
			DeleteTokenSecret();
			_ClearReconnectRequired();
            _accessToken = "";
            _refreshToken = "";
            _accessTokenExpires = DateTime.MinValue;
            _refreshTokenExpires = DateTime.MinValue;
			_accountName = "";
			// GrantedScope is also cleared in memory. DeleteTokenSecret has already removed the
			// persisted copy.
			GrantedScope = "";
            _oauthState = OAuthState.Null;
            _isAuthorized = false;
		}


		protected virtual string BuildAuthorizationUrl()
        {
            // Valid only after ConnectAsync has set TemporaryCredentials. Otherwise this throws.
            if (_oauthState != OAuthState.TemporaryCredentials)
                throw new InvalidOperationException();

			string url = _urls["authnz.oauth2.authorize"] + "?client_id=" + _clientId + "&response_type=" + _responseType + "&scope=" + UrlQueryParams.PercentEncode(_requestedScope) + "&redirect_uri=" + UrlQueryParams.PercentEncode(_redirectUrl);
			if (_useState)
				url = url + "&state=" + UrlQueryParams.PercentEncode(_stateParam);

			if (_useClaims)
				url = url + "&claims=" + UrlQueryParams.PercentEncode(_claims);

			return url;
        }


        protected virtual async Task _Auth_ExchangeCodeForTokenAsync(string sCode, CancellationToken cancellationToken)
		{
			var headers = new Dictionary<string, string>
			{
				{ HttpRequestHeader.UserAgent.ToString(), UserAgent },
				{ HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded" },
				{ HttpRequestHeader.Accept.ToString(), "application/json" },
			};
			var postParameters = new Dictionary<string, string>();
			postParameters["client_id"] = _clientId;
			postParameters["grant_type"] = "authorization_code";
			postParameters["code"] = sCode;
			postParameters["redirect_uri"] = _redirectUrl;

			ExtendCheckForAccessTokenAsyncRequest(headers, postParameters);

			Log("Token exchange POST to: " + _urls["authnz.oauth2.tokens"]);
			Log("Token exchange redirect_uri: " + _redirectUrl);
			string sResult = await _webaccess.PostAsync(_urls["authnz.oauth2.tokens"], UrlQueryParams.ToQueryString(postParameters), headers, cancellationToken);

			string sAccessToken = "", sRefreshToken = "", sGrantedScope = "";
			DateTime dtAccessTokenExpires = DateTime.Now, dtRefreshTokenExpires = DateTime.MinValue;
			bool bOk = _ParseTokensResponse(sResult, ref sAccessToken, ref sRefreshToken, ref dtAccessTokenExpires, ref dtRefreshTokenExpires, ref sGrantedScope);
			Log("Token parse result: " + bOk);
			if (!bOk)
			{
				// An "error" member in the token response is treated as a failed connect, and the
				// stored token settings are wiped.
				_Auth_FinishConnect(false);
				return;
			}
			_SetGrantedScope(sGrantedScope);

			_HandleCheckForAccessToken(sAccessToken, sRefreshToken, dtAccessTokenExpires, dtRefreshTokenExpires);
			_StoreTokens();
            _oauthState = OAuthState.Authorized;

			// Fetch the account identity. Best-effort: the sub-class override
			// does the provider-specific work
			try
			{
				string accountName = await _FetchAccountNameAsync(cancellationToken);
				_accountName = accountName ?? "";
				// The account name is persisted only when non-empty.
				if (_accountName != "")
					_settings.SetValue(_settingName + "_AccountName", _accountName);
			}
			catch (OperationCanceledException) { throw; }
			catch (Exception ex)
			{
				Log("AccountName fetch failed (non-fatal): " + ex.Message);
				_accountName = "";
			}

			_Auth_FinishConnect(true);
		}


		/// <summary>
		/// Best-effort lookup of the connected account's identity (e.g. e-mail). Sub-classes
		/// override this to call their provider's userinfo endpoint. Called right after a successful
		/// token exchange; failures are non-fatal (the account name then stays empty)
		/// </summary>
		protected virtual Task<string> _FetchAccountNameAsync(CancellationToken cancellationToken)
		{
			return Task.FromResult("");
		}


        protected virtual void ExtendCheckForAccessTokenAsyncRequest(Dictionary<string, string> headers, Dictionary<string, string> postParameters)
		{
		}


		protected virtual string GetAccessTokenFromUri(string sUri)
        {
            return "";
        }


        protected bool _SaveAccessTokenFromUri(string sUri)
        {
            _accessToken = GetAccessTokenFromUri(sUri);
            if (_accessToken != "")
            {
                // A token taken from a URI carries no expiry. MaxValue keeps
                // _Prepare_RefreshTokenAsync from ever refreshing it.
                _accessTokenExpires = DateTime.MaxValue;
                _StoreTokens();
                _oauthState = OAuthState.Authorized;
                return true;
            }
            return false;
        }


		protected virtual void _HandleCheckForAccessToken(string sAccessToken, string sRefreshToken, DateTime dtAccessTokenExpires, DateTime dtRefreshTokenExpires)
        {
            this._accessToken = sAccessToken;
            // An empty refresh token in the response keeps the previous one, because a refresh
            // response need not include a new refresh token.
            if (sRefreshToken != "")
                this._refreshToken = sRefreshToken;
            this._accessTokenExpires = dtAccessTokenExpires;
            this._refreshTokenExpires = dtRefreshTokenExpires;
        }


        protected virtual void _StoreTokens()
        {
            // Both tokens are stored as one value joined by '&'. The constructor splits on '&' and
            // LoadCredential reads parts 0 and 1.
            _secureSettings.SetValue(_settingName, _accessToken + "&" + _refreshToken);
            _settings.SetDateTimeValue(_settingName + "_AccessTokenExpires", _accessTokenExpires);
            _settings.SetDateTimeValue(_settingName + "_RefreshTokenExpires", _refreshTokenExpires);
			_settings.SetValue(_settingName + SETTINGS_SUFFIX_GRANTED_SCOPE, GrantedScope ?? "");
			// Any successful token store, from a connect or a refresh, withdraws a pending
			// reconnect request.
			_ClearReconnectRequired();
        }


		/// <summary>
		/// Records the OAuth scope the provider actually granted (RFC 6749 section 5.1),
		/// in memory; only overwrites with a non-empty value. It is persisted by <see cref="_StoreTokens"/>.
		/// </summary>
		protected void _SetGrantedScope(string scope)
		{
			// An empty or missing scope in a refresh response keeps the previously granted scope.
			if (string.IsNullOrEmpty(scope))
				return;

			GrantedScope = scope;
			Log("Granted scope: " + scope);
		}


		protected virtual void DeleteTokenSecret()
        {
            _secureSettings.DeleteValue(_settingName);
            _settings.DeleteValue(_settingName + "_AccessTokenExpires");
            _settings.DeleteValue(_settingName + "_RefreshTokenExpires");
			_settings.DeleteValue(_settingName + "_AccountName");
			// The refresh fail streak is deleted with the tokens, so a reconnected account starts
			// counting from zero.
			_settings.DeleteValue(_settingName + SETTINGS_SUFFIX_REFRESH_FAIL_STREAK);
			_settings.DeleteValue(_settingName + SETTINGS_SUFFIX_GRANTED_SCOPE);
        }


        protected bool _ParseTokensResponse(string sResult, ref string sAccessToken, ref string sRefreshToken, ref DateTime dtAccessTokenExpires, ref DateTime dtRefreshTokenExpires, ref string sScope)
		{		
			// Input that is not JSON makes JObject.Parse throw rather than return false, so
			// callers see an exception.
			JObject docResult = JObject.Parse(sResult);
			if (docResult.ContainsKey("error"))
				return false;
			sAccessToken = (string)docResult["access_token"];
			sRefreshToken = docResult.ContainsKey("refresh_token") ? (string)docResult["refresh_token"] : "";
			sScope = docResult.ContainsKey("scope") ? (string)docResult["scope"] : "";
			if (docResult.ContainsKey("expires_in"))
			{
				// The value goes through a string cast and Convert.ToInt32. A non-integer value
				// throws FormatException. Example: "3600" gives now plus one hour.
				int nExpiresIn = Convert.ToInt32((string)docResult["expires_in"]);
				dtAccessTokenExpires = DateTime.Now + new TimeSpan(0, 0, nExpiresIn);
			}
			else
			{
				// With no expires_in, the access token never expires here, so no refresh is ever
				// attempted.
				dtAccessTokenExpires = DateTime.MaxValue;
			}
			if (docResult.ContainsKey("refresh_token_expires_in"))
			{
				int nRefreshExpiresIn = Convert.ToInt32((string)docResult["refresh_token_expires_in"]);
				dtRefreshTokenExpires = DateTime.Now + new TimeSpan(0, 0, nRefreshExpiresIn);
			}
			else
			{
				// MinValue means the provider gave no refresh-token expiry. The pre-flight check
				// in _Prepare_RefreshTokenAsync ignores it.
				dtRefreshTokenExpires = DateTime.MinValue;
			}
			return true;
		}


        private void _Auth_FinishConnect(bool bSuccess)
		{
            this._isAuthorizing = false;
			if (bSuccess)
			{
                this._isAuthorized = true;
			}
			else
			{
				DeleteTokenSecret();
                this._isAuthorized = false;
			}
		}


		/// <summary>
		/// Makes sure that an Access Token is available (refreshing it otherwise)
		/// </summary>
		/// <returns></returns>
		public async Task PrepareAsync(CancellationToken cancellationToken)
		{
            await PrepareDiscoveryAsync(cancellationToken);
			try
			{
				await _Prepare_RefreshTokenAsync(cancellationToken);
			}
			catch (RefreshTokenFailedException ex)
			{
				// Disconnect must run before the mark: Disconnect clears the reconnect flag
				// through _ClearReconnectRequired, so marking first would erase the reason again.
				Disconnect();
				// The refresh token is unusable; mark the service so the UI can offer a reconnect
				_MarkReconnectRequired(ex.IsClientRetired ? CloudFileManager.WARNING_REFRESH_TOKEN_CLIENT_RETIRED : CloudFileManager.WARNING_REFRESH_TOKEN_FAILED);
				throw;
			}
		}


		/// <summary>
		/// If a reconnect is required, returns the localization-key suffix of the reason
		/// </summary>
		public string ReconnectRequiredReason
		{
			get
			{
				string reason = _settings.GetValue(_settingName + SETTINGS_SUFFIX_RECONNECT_REQUIRED, null);
				// An empty stored reason counts as none.
				return (!string.IsNullOrEmpty(reason))? reason: null;
			}
		}


		private void _MarkReconnectRequired(string reason)
		{
			_settings.SetValue(_settingName + SETTINGS_SUFFIX_RECONNECT_REQUIRED, reason);
		}


		private void _ClearReconnectRequired()
		{
			// The setting is deleted only when a reason is present.
			if (ReconnectRequiredReason != null)
				_settings.DeleteValue(_settingName + SETTINGS_SUFFIX_RECONNECT_REQUIRED);
		}


		/// <summary>
		/// If the connected account's refresh token predates the provider's OAuth-client
		/// rotation, deems the connection unusable: wipes the tokens, marks the service as
		/// needing a reconnect and returns true. Lets the sync flow abort before the first
		/// API call fails with a cryptic HTTP error
		/// </summary>
		public bool DisconnectIfTokenFromRetiredClient()
		{
			// Does nothing while a connect is running, when there is no refresh token, or when the
			// subclass reports no retired client. The base implementation always reports none.
			if (!_isAuthorized || _isAuthorizing || string.IsNullOrEmpty(_refreshToken) || !IsTokenFromRetiredClient())
				return false;
			Log("DisconnectIfTokenFromRetiredClient: token was issued to a retired client - reconnect required");
			// Same order as in PrepareAsync: Disconnect clears any reconnect flag, so the reason
			// is written only afterwards.
			Disconnect();
			_MarkReconnectRequired(CloudFileManager.WARNING_REFRESH_TOKEN_CLIENT_RETIRED);
			return true;
		}


		protected virtual async Task PrepareDiscoveryAsync(CancellationToken cancellationToken)
		{
			// Discovery runs at most once per instance, since the cached _links skip it. Without a
			// discovery URL the subclass is expected to fill _urls itself.
			if (string.IsNullOrEmpty(_discoveryUrl) || _links != null)
				return;

			JObject docResult = JObject.Parse(await _webaccess.GetAsync(_discoveryUrl, new Dictionary<string, string>
				{
					{ HttpRequestHeader.UserAgent.ToString(), UserAgent },
					{ HttpRequestHeader.Accept.ToString(), "application/json" },
				}, cancellationToken));

			// If "links" is missing or not an object, _links stays null, and discovery is
			// requested again on the next call.
			_links = docResult["links"] as JObject;
			SetUrls();
		}



		protected virtual void SetUrls()
		{
		}


        protected virtual async Task _Prepare_RefreshTokenAsync(CancellationToken cancellationToken)
		{
			// Each dev switch is cleared before it throws, so it affects exactly one refresh call.
			if (SimulateNextRefreshFailure)
			{
				SimulateNextRefreshFailure = false;
				Log("_Prepare_RefreshTokenAsync: SIMULATED failure (dev switch)");
				throw new RefreshTokenFailedException("Simulated refresh failure (dev switch)", simulated: true);
			}

			if (SimulateNextRefreshTransient)
			{
				SimulateNextRefreshTransient = false;
				Log("_Prepare_RefreshTokenAsync: SIMULATED transient failure (dev switch)");
				// The simulated transient failure uses the same persisted streak as real failures,
				// so three in a row escalate to permanent.
				int simStreak = _IncrementRefreshFailStreak();
				if (simStreak >= MAX_TRANSIENT_REFRESH_FAILURES)
				{
					Log("_Prepare_RefreshTokenAsync: simulated streak " + simStreak + " — escalating to permanent");
					throw new RefreshTokenFailedException("Simulated transient refresh failure escalated after " + simStreak + " consecutive failures (dev switch)", simulated: true);
				}
				throw new CloudUnavailableException("Simulated transient refresh failure (dev switch, streak " + simStreak + ")");
			}

			// Before querying the token endpoint: if the stored refresh token was issued to an
			// OAuth client the provider has retired, the request can only fail - so classify the
			// problem locally and let the normal permanent-failure handling take it from there
			if (!_isAuthorizing && !string.IsNullOrEmpty(_refreshToken) && IsTokenFromRetiredClient())
			{
				Log("_Prepare_RefreshTokenAsync: token was issued to a retired client - reconnect required");
				throw new RefreshTokenFailedException("Token was issued to a retired OAuth client", simulated: false)
				{
					IsClientRetired = true,
				};
			}

			// A still-valid access token, or an authorization in progress, needs no refresh.
			// MinValue, the state after Disconnect, always counts as expired.
			if (_accessTokenExpires > DateTime.Now || _isAuthorizing)
				return;

			// Pre-flight: if we know the refresh token is past its provider-issued expiry, there
			// is no point in hammering the token endpoint. RefreshTokenExpires may be MinValue
			// (provider did not advertise an expiry) or MaxValue (non-expiring tokens),
			// both of which indicate "unknown / not tracked" -> skip the pre-flight.
			if (_refreshTokenExpires != DateTime.MinValue
				&& _refreshTokenExpires != DateTime.MaxValue
				&& _refreshTokenExpires <= DateTime.Now)
			{
				Log("_Prepare_RefreshTokenAsync: refresh token expired at " + _refreshTokenExpires);
				throw new RefreshTokenFailedException("Refresh token expired at " + _refreshTokenExpires.ToString("o"), simulated: false, expired: true);
			}

			// Two attempts with a short pause in between: a transient network blip then
			// results in a transient failure, not a hard disconnect
			Exception lastError = null;
			for (int attempt = 1; attempt <= 2; attempt++)
			{
				try
				{
					await _DoRefreshTokenRequestAsync(cancellationToken);
					_ResetRefreshFailStreak();
					return;
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception ex)
				{
					lastError = ex;
					Log("_Prepare_RefreshTokenAsync: attempt " + attempt + " failed: " + ex.Message);

					// Informed by the provider's error response: a refresh token that the provider
					// actually refuses (revoked, expired or password/consent-invalidated) will not
					// become valid by retrying - escalate to a permanent (dead) failure right away
					if (_IsPermanentRefreshError(_webaccess.LastStatusCode, _webaccess.LastErrorBody))
					{
						Log("_Prepare_RefreshTokenAsync: permanent failure (status " + (int)_webaccess.LastStatusCode + ") — refresh token unusable");
						throw new RefreshTokenFailedException("Refresh token rejected by provider (status " + (int)_webaccess.LastStatusCode + "): " + ex.Message, ex, simulated: false, expired: false);
					}

					if (attempt == 1)
					{
						try
						{
							// Waits only after the first attempt. Cancellation during the wait
							// propagates at once.
							await Task.Delay(RefreshRetryDelayMs, cancellationToken);
						}
						catch (OperationCanceledException)
						{
							throw;
						}
					}
				}
			}

			// Streak guard: a refresh token that keeps failing request-wise is treated as dead after
			// MAX_TRANSIENT_REFRESH_FAILURES overall calls (each of which has already retried once
			// above) - otherwise the sync would loop on it forever
			int failStreak = _IncrementRefreshFailStreak();
			if (failStreak >= MAX_TRANSIENT_REFRESH_FAILURES)
			{
				Log("_Prepare_RefreshTokenAsync: " + failStreak + " consecutive transient failures — treating as permanent");
				// The last underlying error is kept as the inner exception for logging.
				throw new RefreshTokenFailedException("Refresh token request failed " + failStreak + " times in a row: " + (lastError?.Message ?? "unknown"), lastError, simulated: false, expired: false);
			}

			// A transient failure leaves the tokens in place, so the next call tries again.
			throw new CloudUnavailableException("Token refresh failed (transient, attempt streak " + failStreak + "): " + (lastError?.Message ?? "unknown"), lastError);
		}


		protected const int MAX_TRANSIENT_REFRESH_FAILURES = 3;
		private const int RefreshRetryDelayMs = 1500;
		private const string SETTINGS_SUFFIX_REFRESH_FAIL_STREAK = "_RefreshFailStreak";
		private const string SETTINGS_SUFFIX_RECONNECT_REQUIRED = "_ReconnectRequired";
		/// <summary>
		/// Per-connection OAuth scope the provider granted, captured from the token response (see GrantedScope)
		/// </summary>
		internal const string SETTINGS_SUFFIX_GRANTED_SCOPE = "_GrantedScope";


		/// <summary>
		/// True if an HTTP error from the token endpoint is definitive: not a transient network/server
		/// condition, but the provider refusing the refresh token - e.g. "invalid_grant" for a revoked,
		/// expired or consent-invalidated refresh token, "interaction_required"/"consent_required" when
		/// silent renewal is no longer possible
		/// </summary>
		protected virtual bool _IsPermanentRefreshError(HttpStatusCode status, string body)
		{
			// Only 400 and 401 can be permanent. Other statuses, including 5xx, always count as
			// transient.
			if (status != HttpStatusCode.BadRequest && status != HttpStatusCode.Unauthorized)
				return false;

			if (string.IsNullOrEmpty(body))
				return false;

			// A plain substring match on the body. Any of these words anywhere in the body counts
			// as a definitive refusal.
			return body.Contains("invalid_grant")
				|| body.Contains("interaction_required")
				|| body.Contains("consent_required");
		}


		/// <summary>
		/// True if the connected account's refresh token was issued to an OAuth client the provider
		/// has retired. Such a connection cannot be saved by retrying - services able to detect this
		/// locally override this and let the sync flow fail fast with a reconnect prompt instead of
		/// burning through the refresh retries
		/// </summary>
		protected virtual bool IsTokenFromRetiredClient()
		{
			return false;
		}


		private int _IncrementRefreshFailStreak()
		{
			// A missing setting counts as 0, so the first failure stores 1.
			int streak = _settings.GetIntValue(_settingName + SETTINGS_SUFFIX_REFRESH_FAIL_STREAK, 0) + 1;
			_settings.SetIntValue(_settingName + SETTINGS_SUFFIX_REFRESH_FAIL_STREAK, streak);
			return streak;
		}


		private void _ResetRefreshFailStreak()
		{
			// The setting is deleted only when non-zero, which avoids a settings write on every
			// successful refresh.
			if (_settings.GetIntValue(_settingName + SETTINGS_SUFFIX_REFRESH_FAIL_STREAK, 0) != 0)
				_settings.DeleteValue(_settingName + SETTINGS_SUFFIX_REFRESH_FAIL_STREAK);
		}


		private async Task _DoRefreshTokenRequestAsync(CancellationToken cancellationToken)
		{
			var headers = new Dictionary<string, string>
			{
				{ HttpRequestHeader.UserAgent.ToString(), UserAgent },
				{ HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded" },
				{ HttpRequestHeader.Accept.ToString(), "application/json" },
			};
			var postParameters = new Dictionary<string, string>();
			postParameters["client_id"] = _clientId;
			postParameters["grant_type"] = "refresh_token";
			postParameters["refresh_token"] = _refreshToken;

			ExtendRefreshTokenAsyncRequest(headers, postParameters);

			string sResult = await _webaccess.PostAsync(_urls["authnz.oauth2.tokens"], UrlQueryParams.ToQueryString(postParameters), headers, cancellationToken);
			string sAccessToken = "", sRefreshToken = "", sGrantedScope = "";
			DateTime dtAccessTokenExpires = DateTime.Now, dtRefreshTokenExpires = DateTime.MinValue;
			if (!_ParseTokensResponse(sResult, ref sAccessToken, ref sRefreshToken, ref dtAccessTokenExpires, ref dtRefreshTokenExpires, ref sGrantedScope))
				throw new Exception("Error refreshing token");
			_SetGrantedScope(sGrantedScope);

			_HandleCheckForAccessToken(sAccessToken, sRefreshToken, dtAccessTokenExpires, dtRefreshTokenExpires);
			_StoreTokens();
			this._oauthState = OAuthState.Authorized;
		}


		protected virtual void ExtendRefreshTokenAsyncRequest(Dictionary<string, string> headers, Dictionary<string, string> postParameters)
		{
		}
		#endregion ICloudServiceAuthAsync


		protected JToken _GetJsonResult(string s)
		{
			// Returns null for null, empty or unparsable input, never an exception.
			if (string.IsNullOrEmpty(s))
				return null;

			try
			{
				// DateParseHandling.None keeps date-like strings as plain strings instead of
				// converting them to DateTime.
				using (var r = new StringReader(s))
				using (var reader = new Newtonsoft.Json.JsonTextReader(r) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
				{
					return JToken.ReadFrom(reader);
				}
			}
			catch (Exception)
			{
				return null;
			}
		}


		#region Diagnostics
		/// <summary>
		/// HTTP status code of the last request, for diagnostics.
		/// </summary>
		internal static HttpStatusCode LastHttpStatusCode
		{
			get { return _webaccess.LastStatusCode; }
		}


		/// <summary>
		/// HTTP body of the last failed request, for diagnostics.
		/// </summary>
		internal static string LastHttpErrorBody
		{
			get { return _webaccess.LastErrorBody; }
		}


		/// <summary>
		/// Builds an exception from an unexpected (non-empty) API response, including a detail of
		/// the request and response - so issues can be understood from logs without reproduction
		/// </summary>
		protected static Exception _UnexpectedResponseException(string what, string url, string content)
		{
			// Long bodies are cut to 1000 characters. Example: a 5000-character body yields its
			// first 1000 characters plus a marker counting 5000. The count is in characters.
			string preview = content == null ? "(null)" : (content.Length == 0 ? "(empty)" : (content.Length > 1000 ? content.Substring(0, 1000) + " ...[truncated, " + content.Length + " bytes]" : content));
			return new Exception(what + ". URL: " + url + " — status: " + _webaccess.LastStatusCode + " — body: " + preview);
		}
		#endregion Diagnostics


		#region Dev switches
		/// <summary>
		/// Dev switch: makes the next refresh attempt fail permanently, then the normal logic takes it
		/// </summary>
		public static volatile bool SimulateNextRefreshFailure = false;

		/// <summary>
		/// Like SimulateNextRefreshFailure, but simulates a transient refresh failure; it counts towards
		/// the failure streak and escalates to a permanent failure once the streak limit is reached.
		/// </summary>
		public static volatile bool SimulateNextRefreshTransient = false;
		#endregion Dev switches
	}
}
