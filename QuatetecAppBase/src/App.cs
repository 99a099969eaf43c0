using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Quatetec.Util;

namespace Quatetec.AppBase
{
    /// <summary>
    /// Dynamic app object, for applications and services.
    ///
    /// These features can be used throughout the app:
    /// ─ Settings (Portability, selection of the Settings Provider Class reading/writing persistent information from/to somewhere)
    /// ─ App Design constants for all app facets: Caption, Version, Languages, Data Locations, Registry Keys, App IDs, Names, Assets, Licensing
    /// ─ Args: File and named command line arguments
    /// ─ Logging: Able to selectively write diag messages to multiple targets and priorities 
    /// 
    /// </summary>
    public class App : AppBase
    {
        //-----------------------------------------------------------------------------
        // command line handling
        private AppArgs m_aArgs;

        // roaming flag
        private bool m_fAppRoaming = false;


        // resolved lazily from the host executable on first access; see RawAppVersion
        private string m_sAppVersion = null;

        /// <summary>
        /// Create the global app singleton.
        ///
        /// Create the global app singleton for this process, passing first the app manifest and then all command line arguments.
        /// Returns the app singleton.
        ///
        /// If the singleton already exists, it is returned unchanged.
        /// </summary>
        public static App CreateAppSingleton( IAppManifest manifest, string[] vsArgs )
        {
            // Only the first call creates the app. Later calls ignore their manifest and
            // arguments, including a different manifest.
            if( AppBase.g_aSingleton == null )
            {
                AppBase.g_aSingleton = new App( manifest, vsArgs );
                // Init runs after g_aSingleton is assigned, so the manifest can reach the app
                // through AppBase.Singleton.
                manifest.Init( g_aSingleton );

                // Roaming is reset before SetPortable, so portable detection always starts from
                // the non-roaming state.
                g_aSingleton.AppRoaming = false;
                g_aSingleton.SetPortable();
            }

            return g_aSingleton;
        }

        /// <summary>
        /// Creates the app from the manifest and the command line arguments.
        /// </summary>
        private App( IAppManifest manifest, string[] vsArgs )
            : base()
        {
            // The arguments must be parsed here, because SetPortable reads -Portable from them
            // right after construction.
            m_aArgs = new AppArgs( vsArgs );

            // keeping the manifest is sufficient (instead of copying the values),
            // since there always is a manifest for this app
            m_aManifest = manifest;

            // allow-all licensor by default
            License.RegisterLicensor( new AppLicensorAllowAll() );
        }


        /// <summary>
        /// The raw app version, suitable for comparisons and storage.
        /// </summary>
        protected override string RawAppVersion
        {
            get
            {
                if( m_sAppVersion == null )
                    m_sAppVersion = _ResolveHostExeVersion();

                return m_sAppVersion;
            }
        }

        /// <summary>
        /// Returns the FileVersion of the running process's executable, or otherwise
        /// of the first exe (alphabetically) in the assembly directory that has one.
        /// Falls back to "0.0" on any error or missing version resource.
        /// </summary>
        private string _ResolveHostExeVersion()
        {
            try
            {
                // prefer the running exe
                try
                {
                    // MainModule can throw for restricted processes. Such a failure only skips to
                    // the directory scan.
                    string processFile = Process.GetCurrentProcess().MainModule?.FileName;
                    string processVersion = string.IsNullOrEmpty( processFile ) ? null : _FileVersionOrNull( processFile );
                    if( processVersion != null ) return processVersion;
                }
                catch( Exception ) { /* fall through to the directory scan */ }

                // fallback: first exe in the assembly directory, alphabetically
                string dir = AssemblyDirectory;
                if( string.IsNullOrEmpty( dir ) || !Directory.Exists( dir ) )
                    return "0.0";

                string[] exes = Directory.GetFiles( dir, "*.exe" );
                // Sorting makes the fallback deterministic, because GetFiles returns files in no
                // guaranteed order.
                Array.Sort( exes, StringComparer.OrdinalIgnoreCase );
                foreach( string exe in exes )
                {
                    string v = _FileVersionOrNull( exe );
                    if( v != null ) return v;
                }
            }
            catch( Exception ) { /* never propagate - guaranteed fallback below */ }

            return "0.0";
        }

        /// <summary>
        /// Returns the FileVersion of the given exe, or null when unavailable/unreadable.
        /// </summary>
        private static string _FileVersionOrNull( string exePath )
        {
            try
            {
                string v = FileVersionInfo.GetVersionInfo( exePath ).FileVersion;
                // A blank version resource counts as missing, so the scan moves on to the next
                // exe.
                return string.IsNullOrWhiteSpace( v ) ? null : v.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// App Build of this process. No build code is available here, always "0".
        /// </summary>
        public override string AppBuild { get { return "0"; } }

        /// <summary>
        /// Returns true if this is a roaming app, false if it is a app for a single system only.
        /// </summary>
        public bool AppRoaming
        {
            get { return m_fAppRoaming; }

            protected set
            {
                m_fAppRoaming = value;
            }
        }

        /// <summary>
        /// Called on singleton creation to set portable mode.
        /// </summary>
        protected void SetPortable()
        {
            // since we are making complex decisions here, we manipulate a local copy
            // the value is stored only when the local copy is altered
            if( !m_fAppRoaming )
            {
                // Each later check runs only while still not roaming, so the first positive
                // indicator wins: the option, then a removable drive, then a marker file.
                if( m_aArgs.GetBoolOption( "-Portable" ) )
                {
                    m_fAppRoaming = true;
                }
            }

            if( !m_fAppRoaming )
            {
                // a removable source drive (e.g. a USB stick the app runs from) also indicates portability
                try
                {
                    string sRoot = Directory.GetDirectoryRoot( m_sAppPath );
                    // Only drive-letter roots such as "E:\" are checked. UNC roots are skipped
                    // because DriveInfo needs a drive letter.
                    if( sRoot.Length >= 2 && sRoot[1] == ':' &&
                        new DriveInfo( sRoot ).DriveType == DriveType.Removable )
                    {
                        m_fAppRoaming = true;
                    }
                }
                catch
                {
                    // fault-tolerant here: the drive check is optional
                }
            }

            if( !m_fAppRoaming )
            {
                // a roaming app directory is also indicated by a PORTABLE. marker file
                try
                {
                    // The marker file is named literally "PORTABLE." and is looked up next to the
                    // assembly.
                    if( File.Exists( Path.Combine( m_sAppPath, "PORTABLE." ) ) )
                    {
                        m_fAppRoaming = true;
                    }
                }
                catch { }
            }
        }



        //---------------------------------------------------------------------
        /// <summary>
        /// Returns the command line arguments as AppArgs object for you to extract options from.
        /// </summary>
        public AppArgs Args
        {
            get
            {
                return m_aArgs;
            }
        }



        //---------------------------------------------------------------------
        /// <summary>
        /// Resolves the app data path from the manifest and creates the folder.
        /// </summary>
        protected override string _GetAppDataPath()
        {
            // ParsePath throws on unresolved tokens, so a bad manifest template surfaces on first
            // AppDataPath access.
            string sResult = AppBase.ParsePath( m_aManifest.AppDataPath, GetPathParseReplacements() );
            Directory.CreateDirectory(sResult);
            return sResult;
        }

        /// <summary>
        /// Resolves the user's documents path from the manifest and creates the folder.
        /// </summary>
        protected override string _GetMyDocumentsPath()
        {
            string resultStr = AppBase.ParsePath(m_aManifest.AppDocumentsPath, GetPathParseReplacements());
            Directory.CreateDirectory(resultStr);
            return resultStr;
        }


        /// <summary>
        /// If not yet existing, then create an application individual GUID, which applications can use at their
        /// will in order to be able to identify themselves, such as when creating licenses etc.
        /// </summary>
        protected override string _GetAppInstallationGUID()
        {
            RegistryKey key = GetProductInfoKey();
            // Without a product id there is no key, and "" is returned. AppInstallationGUID then
            // caches "" for the process.
            if( key is null )
                return "";

            string value = (string)key.GetValue( "GUID" );
            // A missing or empty value triggers generation, so the GUID is created once per
            // product and user and then reused.
            if( (value == null) || (value == "") )
            {
                string newGuid = Guid.NewGuid().ToString();
                key.SetValue( "GUID", newGuid );
                value = newGuid;
            }
            key.Close();
            return value;
        }




        private Microsoft.Win32.RegistryKey GetProductInfoKey()
        {
            return GetProductInfoKey( true ); // writeable by default
        }

        private Microsoft.Win32.RegistryKey GetProductInfoKey( bool bWriteable )
        {
            string sKeyQuatetec = "Software\\Quatetec\\Products\\";
            RegistryKey key = null;
            if( AppProdId != null )
            {
                sKeyQuatetec += AppProdId;

                // The key lives under HKCU, so the GUID is per user, not per machine.
                key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( sKeyQuatetec, bWriteable );

                if( key == null )
                {
                    // CreateSubKey returns an open key that is closed here. The key is opened
                    // again to honour bWriteable.
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey( sKeyQuatetec ).Close();
                    key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( sKeyQuatetec, bWriteable );
                }
            }
            return key;
        }

        /// <summary>
        /// Opens an asset file shipped next to the application binaries (e.g. an updater's
        /// baseline manifest). Returns null when the asset is missing.
        /// </summary>
        public override Stream OpenAsset( string sAssetName )
        {
            string sFilePath = Path.Combine( m_sAppPath, sAssetName );
            // Existence is checked first so a missing asset gives null without raising an
            // exception. Later open failures are also mapped to null.
            if( !File.Exists( sFilePath ) )
                return null;

            try
            {
                return File.OpenRead( sFilePath );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the settings: a settings file in the app data path for a roaming app,
        /// otherwise the registry path of the manifest.
        /// </summary>
        public override SettingsStore CreateSettings()
        {
            SettingsStore settings;

            if (m_fAppRoaming)
            {
                // This reads AppDataPath through the singleton, so it relies on CreateAppSingleton
                // having assigned it. Roaming keeps settings next to the other app data.
                settings = new SettingsStore( new SettingsProviderFile( Path.Combine( AppBase.Singleton.AppDataPath, "settings.xml" ) ) );
            }
            else
            {
                settings = new SettingsStore( new SettingsProviderRegistry( Manifest.AppRegistryPath ) );
            }
            return settings;
        }

        //-----------------------------------------------------------------------------
        /// <summary>
        /// Creates the secure settings for Windows to be used for credentials.
        /// </summary>
        public override SettingsStore CreateSecureSettings()
        {
            return new SettingsStore( new SecureSettingsProviderWindows( Manifest.AppRegistryPath ) );
        }

        /// <summary>
        /// Returns the target registry path in HKCU .
        /// </summary>
        public string AppRegistryPath
        {
            get { return m_aManifest.AppRegistryPath; }
        }

        /// <summary>
        /// Returns the operating system we are running on.
        /// </summary>
        public static OperatingSystem GetOperatingSystem()
        {
            return OperatingSystem.Win32;
        }

        /// <summary>
        /// Sets the user interface language of the app.
        ///
        /// This would typically not be possible if the app operates in the language of the user interface,
        /// but on systems with a rather fixed language selection this is quite a good idea to provide the user
        /// the possibility to choose his own user interface language.
        /// </summary>
        public void SetLanguageID( string languageID )
        {
            if( languageID is null )
                return;

            // The language is stored lower-cased to match _GetLanguageID, which also returns a
            // lower-case two-letter code.
            this._languageID = languageID.ToLower();
        }

        //--------------------------------------------------------------------------------
        protected override string _GetLanguageID()
        {
            return CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToLower();
        }



        //--------------------------------------------------
        /// <summary>
        /// Returns the .NET assembly name of the app.
        /// </summary>
        public AssemblyName AssemblyName
        {
            get { return m_aAssemblyName; }
        }

        /// <summary>
        /// Returns the parent directory of the  assembly.
        /// Finds the root folder of the application which holds all dll and exe files.
        /// </summary>
        public string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI. Unescaping turns "%20" back into spaces before the
                // directory is taken.
                UriBuilder uri = new UriBuilder( m_aAssembly.CodeBase );
                return Path.GetDirectoryName( Uri.UnescapeDataString( uri.Path ) );
            }
        }
        
        /// <summary>
        /// Returns the currently running assembly.
        /// </summary>
        public Assembly Assembly
        {
            get { return m_aAssembly; }
        }
    }
}
