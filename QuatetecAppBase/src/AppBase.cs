using System;
using System.Runtime.CompilerServices;

namespace Quatetec.AppBase
{
    /// <summary>
    /// Invariant-checking helper: verifies conditions and reports violations to
    /// the log (error level) instead of throwing, so a violated precondition
    /// degrades gracefully rather than taking the process down.
    /// Use from internal code where a failure indicates a programming error,
    /// never to validate user input.
    ///
    /// Every check captures the caller (member name + file + line) automatically,
    /// so the log tells you exactly which function violated the invariant.
    ///
    /// Usage:
    ///   Diag.Check(key != null, "MasterKey must not be null");
    ///   Diag.Require(size > 0, "Size must be positive");   // throws when violated
    /// </summary>
    public static class Diag
    {
        /// <summary>
        /// Verifies a condition. When violated, logs an error entry (with the
        /// caller and an optional message) and returns false. Never throws.
        /// </summary>
        public static bool Check(
            bool condition,
            string message = null,
            [CallerMemberName] string member = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            // The report is built only on the failure path, so a passing check costs nothing
            // beyond the branch.
            if (condition)
                return true;

            // Only the file name is kept from the caller path, so the log shows "AppBase.cs:42
            // Foo()" rather than a full build path.
            string where = System.IO.Path.GetFileName(file) + ":" + line + " " + member + "()";
            string report = "Assertion failed: " + (message ?? "(no message)") + "  [" + where + "]";

            // Logging must never break the caller, so swallow any logging failure.
            try
            {
                // Both the singleton and its logging may still be null during startup. In that
                // case the report is dropped and false is still returned.
                AppBase.Singleton?.Logging?.Error("Assert", report + "\n" + Environment.StackTrace);
            }
            catch { /* logging unavailable - nothing else we can do safely */ }

            return false;
        }

        /// <summary>
        /// Like Check, but throws InvalidOperationException when the condition
        /// is violated - for code paths that cannot continue meaningfully.
        /// </summary>
        public static void Require(
            bool condition,
            string message = null,
            [CallerMemberName] string member = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            // The caller info is passed on explicitly. Otherwise Check would record Require itself
            // as the caller.
            if (Check(condition, message, member, file, line))
                return;

            // Without a message, the exception text names only the member, while the log entry
            // written by Check also holds file and line.
            throw new InvalidOperationException(message ?? "Invariant violated in " + member);
        }
    }

    /// <summary>
    /// The per-process app singleton. Provides process identity (assembly, caption,
    /// version, standard paths), shared services (settings, secure settings, logging,
    /// license, assets), product id and generation, and centralized path-token resolution.
    /// </summary>
    public abstract class AppBase
    {
        //---------------------------------------------------------------------
        // the app singleton
        protected static App g_aSingleton;

        // the currently running assembly
        protected System.Reflection.Assembly m_aAssembly;

        // the assembly name
        protected System.Reflection.AssemblyName m_aAssemblyName;

        // caption of this assembly / program
        protected string m_sCaption;
        // path and exe name of the assembly
        protected string m_sAppPath;
        protected string m_sAppExeName;

        protected static OperatingSystem _operatingSystem;


        // app data folder (see property AppDataPath)
        private string m_sAppDataPath;

        // user's "My Documents" folder (see property MyDocumentsPath)
        private string m_sMyDocumentsPath;

        // backup folder (see property BackupPath)
        private string m_sBackupPath;

        // the app manifest: identity + path layout
        protected IAppManifest m_aManifest;

        // settings-like storage for this app
        private Quatetec.Util.SettingsStore m_aSettings;

        // settings-like storage for secure settings
        private Quatetec.Util.SettingsStore m_aSecureSettings;

        // the logging service for this app
        private AppLogging m_aLogging;

        // centralized licensing helper
        private AppLicense m_aLicense;


        // the language of the user interface of this running app
        protected string _languageID;


        // generated GUID that identifies this installation of the app, used for licensing purposes
        private string _appInstallationGUID;


        /// <summary>
        /// The RAW app version string suitable for comparisons and storage.
        /// It is the responsibility of the derived class to provide a version string that is
        /// suitable for these purposes.
        /// </summary>
        protected abstract string RawAppVersion { get; }

        /// <summary>
        /// App Build code, provided by the derived class.
        /// </summary>
        public abstract string AppBuild { get; }

        /// <summary>
        /// Opens an asset file that ships with the application (e.g. the baseline manifest of an
        /// updater). The caller owns and must dispose the returned stream. These assets reside
        /// next to the application binaries, not in the per-user settings folder.
        /// </summary>
        /// <param name="sAssetName">file name of the asset, resolved against the app's asset directory</param>
        /// <returns>an open stream, or null if the asset does not exist</returns>
        public abstract System.IO.Stream OpenAsset(string sAssetName);


        /// <summary>
        /// Create the SettingsStore for the settings.
        ///
        /// Assume to create a store with the appropriate provider for the app.
        /// </summary>
        public abstract Quatetec.Util.SettingsStore CreateSettings();

        /// <summary>
        /// Create the SettingsStore for the secure settings.
        ///
        /// If this is not available, then the default settings store is used for both.
        /// </summary>
        public abstract Quatetec.Util.SettingsStore CreateSecureSettings();


        /// <summary>
        /// Derived class needs to provide the 2-letter language ID of the current user interface.
        /// </summary>
        protected abstract string _GetLanguageID();


        /// <summary>
        /// Derived classes need to provide an appropriate GUID in this place.
        /// </summary>
        protected abstract string _GetAppInstallationGUID();


        /// <summary>
        /// Derived classes need to provide an appropriate data path in this place.
        /// </summary>
        protected abstract string _GetAppDataPath();

        /// <summary>
        /// Derived classes need to provide an appropriate path to the user's "My Documents" folder.
        /// </summary>
        protected abstract string _GetMyDocumentsPath();



        //---------------------------------------------------------------------
        // Classification - what runs, on which platform
        //---------------------------------------------------------------------

        /// <summary>
        /// The operating system this app instance runs on.
        /// </summary>
        public static OperatingSystem OperatingSystem
        {
            get
            {
                // The value is resolved through App, the concrete Windows class, on first access
                // when the field still holds the enum default.
                if( _operatingSystem == default( OperatingSystem ) )
                    _operatingSystem = App.GetOperatingSystem();

                return _operatingSystem;
            }
        }

        /// <summary>
        /// Short stable platform token.
        /// </summary>
        public static string OsToken
        {
            get
            {
                switch( OperatingSystem )
                {
                case OperatingSystem.Windows:
                // Both Windows variants map to the same token, so consumers cannot tell them apart
                // by this value.
                case OperatingSystem.Win32: return "win";
                case OperatingSystem.Android: return "and";
                case OperatingSystem.iOS: return "ios";
                case OperatingSystem.macOS: return "osx";
                // Unknown platforms give an empty token rather than throwing, so callers must
                // tolerate "".
                default: return "";
                }
            }
        }

        /// <summary>
        /// The application type of this app instance.
        /// Deriving classes can overwrite this to return a different type.
        /// </summary>
        public virtual AppType AppType
        {
            get { return AppType.Native; }
        }

        /// <summary>
        /// Short stable app-type token.
        /// </summary>
        public string AppTypeToken
        {
            get { return AppTypeToToken( this.AppType ); }
        }

        /// <summary>
        /// Convenience method to return the string representation of a given AppType.
        /// </summary>
        public static string AppTypeToToken( AppType type )
        {
            switch( type )
            {
            case AppType.Native: return "native";
            case AppType.NativeMsix: return "native_msix";
            case AppType.Maui: return "maui";
            case AppType.MauiMsix: return "maui_msix";
            // Unknown app types give "" just like OsToken, keeping the path tokens usable without
            // an exception.
            default: return "";
            }
        }

        /// <summary>
        /// Constructor. Only called from the derived class.
        /// </summary>
        protected AppBase()
        {
            // get the assembly and extract the interesting runtime parameters
            m_aAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            m_aAssemblyName = m_aAssembly.GetName();
            m_sCaption = m_aAssemblyName.Name;

            // Location can be empty for assemblies loaded from bytes. In that case AppPath and
            // AppExeName stay null.
            string sAssemblyPathName = m_aAssembly.Location;
            // This assigns the shared static field from the base-class resolver, which overwrites
            // any earlier value for the whole process.
            _operatingSystem = AppBase.GetOperatingSystem();
            if( sAssemblyPathName != null && sAssemblyPathName != "" )
            {
                m_sAppPath = System.IO.Path.GetDirectoryName( sAssemblyPathName );
                m_sAppExeName = System.IO.Path.GetFileName( sAssemblyPathName );
            }
        }

        /// <summary>
        /// Returns the singleton app instance.
        /// </summary>
        public static App Singleton
        {
            get { return g_aSingleton; }
        }

        /// <summary>
        /// The app caption, taken from the assembly name.
        /// </summary>
        public string Caption
        {
            get { return m_sCaption; }
        }

        /// <summary>
        /// The app version with three parts, e.g. "3.5.1".
        /// </summary>
        public string AppVersion
        {
            get { return _VersionToParts( 3 ); }
        }

        /// <summary>
        /// The full app version with four parts.
        /// </summary>
        public string FullAppVersion
        {
            get
            {
                string[] vsParts = ( RawAppVersion ?? "" ).Split( new[] { '.' } );

                // four parts or more: the raw version is already full, use its first four parts
                if( vsParts.Length >= 4 )
                    return vsParts[0] + "." + vsParts[1] + "." + vsParts[2] + "." + vsParts[3];

                // fewer parts: append the build code
                return _VersionToParts( 3 ) + "." + ( AppBuild ?? "0" );
            }
        }

        /// <summary>
        /// The result is padded or truncated to exactly n parts. Missing or empty parts become "0",
        /// for example "3..1" with n = 3 gives "3.0.1". Parts are not checked for being numeric.
        /// </summary>
        private string _VersionToParts( int n )
        {
            string[] vsParts = ( RawAppVersion ?? "" ).Split( new[] { '.' } );
            string[] vsResult = new string[n];
            for( int i = 0; i < n; i++ )
                vsResult[i] = ( i < vsParts.Length && vsParts[i].Length > 0 ) ? vsParts[i] : "0";
            return string.Join( ".", vsResult );
        }

        /// <summary>
        /// Human-readable device name.
        /// </summary>
        public virtual string DeviceName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Optional stable per-device identifier. Null by default.
        /// </summary>
        public virtual string StableDeviceId
        {
            get { return null; }
        }

        /// <summary>
        /// Path to the directory the application executable is located.
        /// </summary>
        public string AppPath
        {
            get { return m_sAppPath; }
        }

        /// <summary>
        /// Name of the app executable.
        /// </summary>
        public string AppExeName
        {
            get { return m_sAppExeName; }
        }




        /// <summary>
        /// Path to the programs data folder, where programs are supposed to put their data to.
        /// </summary>
        public string AppDataPath
        {
            get
            {
                // The path is resolved once and cached. For App the resolver also creates the
                // folder, so first access can touch the disk and can throw from ParsePath.
                if( m_sAppDataPath == null )
                    m_sAppDataPath = _GetAppDataPath();

                return m_sAppDataPath;
            }
        }
        
        /// <summary>
        /// Path to the user's documents folder.
        /// </summary>
        public string MyDocumentsPath
        {
            get
            {
                if( m_sMyDocumentsPath == null )
                {
                    m_sMyDocumentsPath = _GetMyDocumentsPath();

                    // A null result is cached as "" so the resolver is not called again on every
                    // access.
                    if( m_sMyDocumentsPath == null )
                        m_sMyDocumentsPath = "";
                }

                return m_sMyDocumentsPath;
            }
        }

        /// <summary>
        /// Path to the backup folder, where programs are supposed to put their backups to.
        ///
        /// The path is taken from the app manifest: if AppBackupPath is set, it is parsed
        /// (see ParsePath). Otherwise the fallback is the "Backups" subfolder of the app data path.
        /// </summary>
        public string BackupPath
        {
            get
            {
                if( m_sBackupPath == null )
                {
                    string sBackupPath = m_aManifest != null ? m_aManifest.AppBackupPath : null;

                    // A manifest backup template takes precedence over the AppDataPath\Backups
                    // fallback.
                    if( !string.IsNullOrEmpty( sBackupPath ) )
                    {
                        // the values for {App.*} tokens in the manifest path entries
                        var replacements = GetPathParseReplacements();

                        // the Documents path is only injected when the manifest actually references it
                        if( sBackupPath.Contains( "{App.DocumentsPath}" ) )
                            replacements["App.DocumentsPath"] = MyDocumentsPath;

                        string sResolved = AppBase.ParsePath( sBackupPath, replacements );
                        // An empty resolution is not cached, so the next access tries again.
                        if( string.IsNullOrEmpty( sResolved ) )
                            return null;

                        // GetFullPath normalises relative templates against the current directory
                        // at the moment of first resolution.
                        m_sBackupPath = System.IO.Path.GetFullPath( sResolved );
                    }
                    else
                    {
                        string sAppDataPath = AppDataPath;
                        // With no data path, null is returned and nothing is cached, so a later
                        // access can still succeed.
                        if( string.IsNullOrEmpty( sAppDataPath ) )
                            return null;

                        m_sBackupPath = System.IO.Path.Combine( sAppDataPath, "Backups" );
                    }
                }

                return m_sBackupPath;
            }
        }

        /// <summary>
        /// Returns the replacements dictionary used by ParsePath when resolving
        /// manifest path entries (AppDataPath, AppDocumentsPath, AppBackupPath).
        /// The keys are the tokens without the surrounding curly braces.
        ///
        /// The value for other tokens (such as {App.DocumentsPath}) are omitted because
        /// they may require a more expensive lookup. See the respective
        /// resolver property (e.g. BackupPath) for the exact semantics.
        /// </summary>
        protected virtual System.Collections.Generic.Dictionary<string, string> GetPathParseReplacements()
        {
            // This dereferences m_aManifest without a check, so it must only be called once the
            // manifest is set. Each call builds a new dictionary, so callers may add keys freely.
            return new System.Collections.Generic.Dictionary<string, string>
            {
                { "App.ProductID", m_aManifest.AppProductID },
                { "App.Name", m_aManifest.AppName },
                { "App.BaseName", m_aManifest.AppBaseName },
                { "App.Publisher", m_aManifest.AppPublisher },
                { "App.BasePublisher", m_aManifest.AppBasePublisher },

                { "App.GroupIdentifier", m_aManifest.AppGroupIdentifier },
                { "App.Generation", GetGenerationByProdId( this.AppProdId ).ToString() },
                { "App.BaseProductID", GetProdBaseId( this.AppProdId ) },
                { "App.AppType", this.AppTypeToken },
            };
        }

        /// <summary>
        /// Returns the app manifest handed in by the app. Do not write to the manifest.
        /// </summary>
        public IAppManifest Manifest
        {
            get { return m_aManifest; }
        }


 
        /// <summary>
        /// Returns the app-global license provider / ticket manager.
        /// </summary>
        public AppLicense License
        {
            get
            {
                // The license helper is created on first use. The App constructor touches it to
                // register the default licensor.
                if( m_aLicense == null )
                    m_aLicense = new AppLicense();

                return m_aLicense;
            }
        }


        /// <summary>
        /// Returns the SettingsStore of the app.
        ///
        /// This is used by all parts of the app.
        /// </summary>
        public Quatetec.Util.SettingsStore Settings
        {
            get
            {
                if( m_aSettings == null )
                {
                    m_aSettings = CreateSettings();
                }
                return m_aSettings;
            }
        }

        /// <summary>
        /// Returns the SettingsStore of the secure settings.
        ///
        /// This is used for credentials.
        /// </summary>
        public Quatetec.Util.SettingsStore SecureSettings
        {
            get
            {
                if( m_aSecureSettings == null )
                {
                    m_aSecureSettings = CreateSecureSettings();

                    // Without a dedicated secure provider, the secure settings share the normal
                    // store, so credentials then land in the same storage as ordinary settings.
                    if( m_aSecureSettings == null )
                        m_aSecureSettings = Settings;
                }

                return m_aSecureSettings;
            }
        }


        /// <summary>
        /// Forces pending writes of the settings store to its provider,
        /// if the settings store has been created.
        /// </summary>
        public void FlushSettings()
        {
            // Nothing is created just to flush. An untouched store is skipped.
            if( m_aSettings != null )
                m_aSettings.Flush();
        }

        /// <summary>
        /// Returns the AppLogging mechanism set for the app.
        /// </summary>
        public AppLogging Logging
        {
            get
            {
                // The default logging is created with a null argument on first access. Diag.Check
                // relies on this getter when reporting.
                if( m_aLogging == null )
                    m_aLogging = new AppLogging( null );

                return m_aLogging;
            }
        }

        

        /// <summary>
        /// Returns the name of the owner of the program. Not provided, always null.
        /// </summary>
        public static string OwnerName
        {
            get { return null; }
        }

        /// <summary>
        /// Returns the email address of the owner of the program. Not provided, always null.
        /// </summary>
        public static string OwnerEmail
        {
            get { return null; }
        }
        



        //---------------------------------------------------------------------
        // This section of the class is for the currently used language by the app
        public string LanguageID
        {
            get
            {
                if( _languageID == null )
                    _languageID = _GetLanguageID();

                return _languageID;
            }
        }


        /// <summary>
        /// Convenience accessor for the product id, for C# clients.
        /// </summary>
        public string AppProdId
        {
            // Manifest is dereferenced without a check, so this throws before a manifest is set.
            get { return Manifest.AppProductID; }
        }

        /// <summary>
        /// Returns the generation of the app's product id, see GetGenerationByProdId( string ).
        /// </summary>
        public int GetGenerationByProdId()
        {
            return GetGenerationByProdId( AppProdId ); 
        }

        /// <summary>
        /// Returns the number formed by the trailing digits of the product id,
        /// e.g. 1 for "Safe1" and 20 for "SS20". Returns 0 if the product id
        /// does not end with digits.
        /// </summary>
        public static int GetGenerationByProdId( string sProdId )
        {
            // Digits are collected from the end until the first non-digit. Example: "SS20" gives
            // "20", so the result is 20. "Safe" gives "", TryParse fails and leaves 0, so the
            // result is 0. Too many digits to fit an int also give 0.
            sProdId = sProdId ?? "";

            string prefix = "";
            for( int i = sProdId.Length - 1; i >= 0; i-- )
            {
                if( !char.IsDigit( sProdId[i] ) )
                    break;

                prefix = sProdId[i].ToString() + prefix;
            }

            int nResult = -1;
            int.TryParse( prefix, out nResult );
            return nResult;
        }





        /// <summary>
        /// Convenience accessor for the product id base, for C# clients.
        /// </summary>
        public string GetProdBaseId()
        {
            return GetProdBaseId( AppProdId );
        }

        /// <summary>
        /// Returns the upper-cased part of the product id before its first digit,
        /// e.g. "SAFE" for "Safe1" and "SS" for "SS20".
        /// </summary>
        public static string GetProdBaseId( string sProdId )
        {
            // Characters are taken up to the first digit and upper-cased. Example: "Safe1" gives
            // "SAFE". A null id or one starting with a digit gives "".
            sProdId = sProdId ?? "";

            string result = "";
            for( int i = 0; i < sProdId.Length; i++ )
            {
                if( char.IsDigit( sProdId[i] ) )
                    break;

                result += sProdId[i].ToString();
            }
            return result.ToUpper();
        }


        /// <summary>
        /// Returns a program-unique identifier that identifies its instance on the machine it is running on.
        ///
        /// Used to implement per-system licenses.
        /// </summary>
        public string AppInstallationGUID
        {
            get
            {
                // Cached after the first call. For App, that first call may write a new GUID to
                // the registry.
                if( _appInstallationGUID == null )
                    _appInstallationGUID = _GetAppInstallationGUID();

                return _appInstallationGUID;
            }
        }


        /// <summary>
        /// Converts path template strings into actual path information.
        ///
        /// Supported templates are:
        /// 
        ///  {Key}                             - any key of the given replacements dictionary (e.g. the App.* tokens)
        ///
        ///  {SpecialFolder.MyDocuments}       - Platform-specific special folders (.MyDocuments refers to the .NET environment enum value 'MyDocuments').
        ///
        /// Throws if a token remains unresolved.
        /// </summary>
        public static string ParsePath ( string template, System.Collections.Generic.Dictionary<string, string> replace = null )
        {
            //find any references to special folders, replace them accordingly:
            string tx = template;

            // Pass one collects each {SpecialFolder.X} into a copy of the replacements, so the
            // caller's dictionary is never modified.
            string specialFolder = "SpecialFolder.";
            int sfp = tx.IndexOf( specialFolder );

            //---------------------------------------------------------------------
            // find and replace all references to special folders:
            System.Collections.Generic.Dictionary<string, string> sf = ( ( replace == null ) ? new System.Collections.Generic.Dictionary<string, string>() : new System.Collections.Generic.Dictionary<string, string>( replace ) );

            while( sfp != -1 )
            {
                int ep = tx.IndexOf( "}", sfp );
                if( ep == -1 )
                {
                    // An opening SpecialFolder. reference with no closing brace cannot be
                    // delimited and is rejected.
                    throw new ArgumentException( "Invalid path template " + tx );
                }
                string folderName = tx.Substring( sfp + specialFolder.Length, ep - sfp - specialFolder.Length );
                // GetSpecialFolderByName throws for names that are not Environment.SpecialFolder
                // members. Names are matched case-insensitively.
                sf[specialFolder + folderName] = GetSpecialFolderByName( folderName );
                // The search restarts after the closing brace, so repeated references are all
                // found. Duplicates just overwrite the same key.
                sfp = tx.IndexOf( specialFolder, ep );
            }

            //---------------------------------------------------------------------
            // replace all special folder references:
            string result = tx;
            foreach( System.Collections.Generic.KeyValuePair<string, string> kvp in sf )
            {
                // Null values are allowed in the dictionary. They become fatal only when the
                // template actually uses that token.
                if( kvp.Value == null ) // token has no value on this platform
                {
                    if( result.Contains( "{" + kvp.Key + "}" ) ) // only fatal if the template actually needs it
                        throw new InvalidOperationException( "Path token {" + kvp.Key + "} has no value on this platform: " + template );
                    continue;
                }
                // Replacement is literal and case-sensitive. A value that itself contains "{"
                // would trip the unresolved-token check below.
                result = result.Replace( "{" + kvp.Key + "}", kvp.Value );
            }

            // no token survives: an unresolved "{Token}" is a configuration error, not a valid path
            if( result.IndexOf( '{' ) != -1 )
                throw new InvalidOperationException( "Unresolved token in path template: " + template + " -> " + result );

            // The templates separate folders with a backslash; other platforms take that as a
            // file name character.
            return result.Replace( '\\', System.IO.Path.DirectorySeparatorChar );
        }

        /// <summary>
        /// Converts any special folder name (e.g. "MyDocuments") into the actual path.
        /// This uses the Environment.SpecialFolder type of the current plattform.
        /// </summary>
        private static string GetSpecialFolderByName( string name )
        {
            Environment.SpecialFolder resultSf;
            if( !Enum.TryParse( name, true, out resultSf ) )
                throw new ArgumentException( "GetSpecialFolderByName, Invalid name " + name );

            // GetFolderPath may return "", which is substituted as is and yields a path relative
            // to the template remainder.
            return Environment.GetFolderPath( resultSf );
        }

        /// <summary>
        /// Returns the operating system we are running on.
        /// </summary>
        public static OperatingSystem GetOperatingSystem()
        {
            return OperatingSystem.Null;
        }

        /// <summary>
        /// The platform facts, answered by the shared platform info.
        /// </summary>
        public static PlatformInfo Platform { get { return _platform; } }
        public static bool IsWindows { get { return _platform.IsWindows; } }
        public static bool IsAndroid { get { return _platform.IsAndroid; } }
        public static bool IsIOS     { get { return _platform.IsIOS; } }
        public static bool IsMac     { get { return _platform.IsMac; } }
        public static bool IsWin32   { get { return _platform.IsWin32; } }
        public static bool IsMobile  { get { return _platform.IsMobile; } }
        public static bool IsDesktop { get { return _platform.IsDesktop; } }

        /// <summary>
        /// Static readonly initialisation makes the platform info available before any App
        /// singleton exists.
        /// </summary>
        private static readonly PlatformInfo _platform = new AppPlatformInfo();
    }

    /// <summary>
    /// Process-wide store of per-service credentials. They are loaded from a JSON object
    /// whose properties are service names, each holding an object of key/value pairs.
    /// </summary>
    public static class AppCredentials
    {
        private static readonly object s_lock = new object();

        /// <summary>
        /// Keys are compared ordinally and are case-sensitive, so service names must match exactly.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> s_data =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>( StringComparer.Ordinal );

        /// <summary>
        /// Reads the credentials from the given JSON stream and merges them into the store.
        /// Returns false if the stream is null or cannot be parsed. Never throws.
        /// </summary>
        public static bool Load( System.IO.Stream json )
        {
            if( json == null )
                return false;

            try
            {
                string sText;
                // Disposing the reader also closes the caller's stream.
                using( System.IO.StreamReader reader = new System.IO.StreamReader( json ) )
                {
                    sText = reader.ReadToEnd();
                }

                // Parsing happens outside the lock, so malformed JSON throws before any entry is
                // merged and leaves the store unchanged.
                Newtonsoft.Json.Linq.JObject root = Newtonsoft.Json.Linq.JObject.Parse( sText );

                lock( s_lock )
                {
                    foreach( Newtonsoft.Json.Linq.JProperty service in root.Properties() )
                    {
                        // Services whose value is not a JSON object are ignored silently.
                        Newtonsoft.Json.Linq.JObject values = service.Value as Newtonsoft.Json.Linq.JObject;
                        if( values == null )
                            continue;

                        System.Collections.Generic.Dictionary<string, string> entries;
                        // A service loaded again is merged key by key into its existing entries
                        // rather than replaced.
                        if( !s_data.TryGetValue( service.Name, out entries ) )
                        {
                            entries = new System.Collections.Generic.Dictionary<string, string>( StringComparer.Ordinal );
                            s_data[service.Name] = entries;
                        }

                        // A JSON null is stored as null, so Get(service, key) returns null both
                        // for an explicit null and for a missing key.
                        foreach( Newtonsoft.Json.Linq.JProperty entry in values.Properties() )
                            entries[entry.Name] = entry.Value.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : entry.Value.ToString();
                    }
                }

                return true;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true if credentials for the given service have been loaded.
        /// </summary>
        public static bool HasService( string serviceName )
        {
            lock( s_lock )
            {
                return serviceName != null && s_data.ContainsKey( serviceName );
            }
        }

        /// <summary>
        /// Returns a copy of all credentials of the given service, or null if unknown.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> Get( string serviceName )
        {
            lock( s_lock )
            {
                System.Collections.Generic.Dictionary<string, string> entries;
                if( serviceName == null || !s_data.TryGetValue( serviceName, out entries ) )
                    return null;

                // A copy is returned, so callers cannot modify the shared store outside the lock.
                return new System.Collections.Generic.Dictionary<string, string>( entries, StringComparer.Ordinal );
            }
        }

        /// <summary>
        /// Returns a single credential value of the given service, or null if not provided.
        /// </summary>
        public static string Get( string serviceName, string key )
        {
            lock( s_lock )
            {
                System.Collections.Generic.Dictionary<string, string> entries;
                if( serviceName == null || key == null || !s_data.TryGetValue( serviceName, out entries ) )
                    return null;

                string sValue;
                return entries.TryGetValue( key, out sValue ) ? sValue : null;
            }
        }
    }
}
