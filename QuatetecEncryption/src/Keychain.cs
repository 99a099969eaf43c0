using System;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Generic;
using Quatetec.Util;
using System.Text;


namespace Quatetec.Encryption
{
    /// <summary>
    /// References a keychain container.
    /// Brings in the HeaderEntry and the InfoCacheEntry.
    /// 
    /// The internal m_entries list (dictionary) holds all loaded entries.
    ///    
    /// </summary>
    public class Keychain
    {
        private HeaderEntry                 m_header    = null;
        private InfoCacheEntry              m_infocache = null;
        private string                      m_name;
		private IKeychainStorage            m_storage;             // file-or-provider storage
		private IContainerStore             m_infoCacheStore;      // optional IContainerStore for the infocache 
        private Dictionary<string, GenericEntry> m_entries = null; // use Type property of the entry to find out what's inside (text, binary, etc.)

        public const string KEYCHAIN_EXTENSION      = "spm";
        public const string ENTRY_EXTENSION         = "spe";
        public const string ATTACHMENT_EXTENSION    = "bin";
        public const string CACHE_EXTENSION         = "cache";

        /// <summary>Maximum length (in characters) of a keychain/safe <see cref="Name"/>.</summary>
        public const int MaxKeychainNameLength = 50;

        // true when an entry open used HeaderEntry.GetDerivedPassword() as the entry password
        // (GetPassword() threw). Reset at the start of each OpenEntries().
        private bool m_bEntryKeyFallbackUsed = false;

        // Length (hex chars) of the generation fingerprint returned by GetGenerationFingerprint.
        public const int GENERATION_FINGERPRINT_HEX_LENGTH = 16;

        /// <summary>
        /// Factory used by the Keychain to create concrete entry objects when loading
        /// an entry from storage. The default (null) constructs the plain
        /// <see cref="GenericEntry"/> class.
        /// </summary>
        public static IEntryFactory DefaultEntryFactory { get; set; } = null;

        public string Name
        {
            get
            {
                return m_name;
            }
            set 
            {
                m_name = value;
                // The setter writes into m_header and m_infocache. Both are created in the
                // constructor and are never null afterwards.
                m_header.Title = value;
                m_infocache.Title = value + " InfoCache";
            }
        }
        /// <summary>
        /// Verifies whether a keychain/safe name is valid: non-empty, within
        /// <see cref="MaxKeychainNameLength"/> characters and free of illegal/reserved
        /// characters (could not be written to disk otherwise).
        /// </summary>
        /// <param name="name">Candidate name.</param>
        /// <returns>The validation result; <see cref="FileNameValidation.IsValid"/> is <c>true</c> if the name is usable.</returns>
        public static FileNameValidation ValidateKeychainName( string name )
        {
            FileNameValidation oRes = Validation.ValidateFileName( name );
            if( !oRes.IsValid )
                return( oRes );

            // A leading dot is accepted by ValidateFileName, but a keychain name
            // must not start with one (hidden files on iOS/macOS).
            if( oRes.Code == FileNameValidationCode.LeadingCharacterIllegal )
                return( new FileNameValidation( FileNameValidationCode.LeadingCharacterIllegal, FileNameValidationSeverity.Error, oRes.Detail,
                    "Keychain names must not start with a dot (would be hidden on iOS/macOS and break cloud sync)." ) );

            if( name.Length > MaxKeychainNameLength )
                return( new FileNameValidation( FileNameValidationCode.NameTooLong, FileNameValidationSeverity.Error, "",
                    string.Format( "The name is too long (maximum {0} characters).", MaxKeychainNameLength ) ) );

            return( oRes );
        }
		// Storage of the header and the entries (files or a provider).
		public IKeychainStorage Storage
		{
			get { return m_storage; }
            set
            {
				m_storage = value;
				if (value != null) m_header.SetKeychain(this, "");
			}
		}

		/// <summary>
		/// Optional IContainerStore for the InfoCache.
		/// </summary>
		public IContainerStore InfoCacheStore
		{
			get { return m_infoCacheStore; }
			set
            {
				m_infoCacheStore = value;
				if (value != null) m_infocache.SetKeychain(this, "");
			}
		}
        /// <summary>
        /// Triggers the prefetch of the header.
        /// </summary>
        public void Prefetch()
        {
            m_header.Prefetch();
        }

        /// <summary>
        /// Whether the header uses two-factor authentication
        /// </summary>
        /// <returns>True if the header reports 2FA</returns>
        public bool Is2FA()
        {
            return m_header.Is2FA();
        }

        /// <summary>
        /// Header diagnostics text for reports.
        /// </summary>
        public string GetHeaderDiagnostics()
        {
            return m_header?.GetHeaderDiagnostics() ?? "";
        }

        /// <summary>
        /// Discover whether this keychain has a 2FA token device
        /// </summary>
        /// <returns>true if requires token, only valid after header loaded </returns>
        public bool HasKeyDevicePassword()
        {
            return m_header.HasKeyDevicePassword();
        }


        #region construction

        public Keychain()
        {
            m_entries = new Dictionary<string,GenericEntry>();
            m_header = new HeaderEntry();
            m_infocache = new InfoCacheEntry();
        }
        ~Keychain()
        {
        }
        public void CreateNew( string path, string name, string password )
        {
            // all on the disk, use the default file-based storage (file-or-provider architecture)
            var fileStorage = new FileKeychainStorage( path, name );
            CreateNew( fileStorage, name, password );
            // wire the infocache store too
            this.InfoCacheStore = fileStorage.InfoCache;
        }
        /// <summary>
        /// Create a new, empty keychain on an explicit <see cref="IKeychainStorage"/>.
        /// </summary>
        /// <param name="storage">The storage where the keychain will live (files or a provider).</param>
        /// <param name="name">Logical keychain name (title).</param>
        /// <param name="password">Password to derive the header encryption from.</param>
        public void CreateNew( IKeychainStorage storage, string name, string password )
        {
            Keychain kc = this;
            kc.Name = name;

            // The Storage setter binds the header to this keychain, so it must run before
            // EnsureCreated and Save.
            kc.Storage = storage;
            kc.Storage.EnsureCreated();

            // The header is switched to Argon2id before SetPassword, so the derivation below uses
            // those settings.
            kc.Header.UseArgon2id( 2, 16, 1 );

            kc.SetPassword( password );
            kc.Header.Save( true, false );

            // Store the derived header password as the entry key INSIDE the header, so
            // that changing the keychain password does not need to re-encrypt the entries.
            byte[] derived = kc.Header.GetDerivedPassword();
            if( derived != null && derived.Length > 0 )
            {
                string hex = HeaderEntry.ByteArrayToString( derived );
                kc.Header.SetData( "entrykey", hex );
                kc.Header.Save( true, false );
            }
        }
        /// <summary>
        /// Last Error of a lazy action     
        /// </summary>
        public Exception LastActionError { get; protected set;  }
        private void _ResetLastError()                  { LastActionError = null;  }
        private void _SetLastError(Exception x)         { LastActionError = x;  }
        private void _SetLastError(string msg)          { LastActionError = new Exception(msg);  }
        #endregion



        /// <summary>
        /// Detailed report of the most recent <see cref="OpenEntries"/> run (with partial failures).
        /// Null while no run has happened yet.
        /// </summary>
        public OpenEntriesReport LastOpenEntriesReport { get; private set; }

        /// <summary>
        /// Optional progress callback of the entry load: (TotalCount, CompletedCount, FailedCount).
        /// Invoked once at the start and after each entry.
        /// Must be set BEFORE the <see cref="OpenEntries(bool,bool)"/> call for concrete progress.
        /// </summary>
        public Action<int,int,int> EntryLoadProgress { get; set; }

        private void _ReportEntryLoadProgress( OpenEntriesReport report )
        {
            Action<int,int,int> hook = EntryLoadProgress;
            if( hook != null )
            {
                // An exception from the callback is swallowed, so the UI can never abort the load.
                try
                {
                    hook( report.TotalCount, report.CompletedCount, report.FailedCount );
                }
                catch( Exception )
                {
                    // UI callback must not derail the entry load
                }
            }
        }



        /// <summary>
        /// Change the password of the keychain header.
        /// </summary>
        /// <param name="spassword">The new password (string form)</param>
        /// <returns>RESULT_SUCCESS if successful</returns>
        public ResultCode ChangePassword(string spassword)
        {
            byte[] password = Encoding.UTF8.GetBytes(spassword);
            return(this.ChangePassword(password));
        }
        private ResultCode ChangePassword(byte[] newpassword)
        {
            this._ResetLastError();
            try
            {
                // A round count of 0 or above 1000 is clamped to 1000. Example: Rounds = 5000
                // gives 1000, and Rounds = 300 stays 300. The same rule is used in SetPassword,
                // RegenerateSalt and GetHeaderPreKey, and they must agree to reach the same key.
                int rounds = this.m_header.Rounds > 1000 || this.m_header.Rounds == 0 ? 1000 : this.m_header.Rounds;
                byte[] pwd = this.m_header._DerivePassword(newpassword, this.m_header.Salt, rounds, false );
                ResultCode rc = this.m_header.ChangePassword( pwd );
                if( rc != ResultCode.RESULT_SUCCESS )
                    this._SetLastError( this.m_header.LastActionError ?? new Exception("ChangePassword returned " + rc.ToString()) )  ;
                return( rc );
            }
            catch(Exception x)
            {
                _SetLastError(x);
                return( ResultCode.RESULT_ERROR);
            }
        }



        /// <summary>
        /// Replaces the header salt with a fresh random salt and re-encrypts the header with
        /// the password derived from the given password and the new salt. The 'entrykey'
        /// header field is left untouched, so the entries stay readable.
        /// On any failure the previous salt is restored in memory.
        /// </summary>
        /// <param name="spassword">Current header password (string form, UTF-8 encoded).</param>
        /// <returns>RESULT_SUCCESS on success; RESULT_ERROR otherwise (LastActionError set).</returns>
        public ResultCode RegenerateSalt(string spassword)
        {
            this._ResetLastError();

            if( string.IsNullOrEmpty( spassword ) )
            {
                _SetLastError( "RegenerateSalt: no password given." );
                return( ResultCode.RESULT_ERROR );
            }
            // The salt may only change when entries are keyed by the stored 'entrykey'. Otherwise
            // the entries' key would depend on the salt and they would become unreadable.
            if( !m_header.HasUsableEntryKey() )
            {
                _SetLastError( "RegenerateSalt refused: the header carries no usable 'entrykey' field (header not opened, or entries keyed with the salt-derived key)." );
                return( ResultCode.RESULT_ERROR );
            }
            if( this.m_header.HasKeyDevicePassword() )
            {
                _SetLastError( "RegenerateSalt refused: key-device keychains are not supported." );
                return( ResultCode.RESULT_ERROR );
            }

            // Capture the old salt before anything is mutated: the restore target on failure.
            byte[] oldSalt = this.m_header.Salt;
            try
            {
                // Fresh CSPRNG salt of the old salt's length (32 bytes if there is none).
                byte[] newSalt = new byte[oldSalt != null && oldSalt.Length != 0 ? oldSalt.Length : 32];
                using( RandomNumberGenerator rng = RandomNumberGenerator.Create() )
                    rng.GetBytes( newSalt );

                // (1) set the salt in memory
                this.m_header.Salt = newSalt;

                // (2) re-derive like ChangePassword does, with the new salt
                int derived_rounds = this.m_header.Rounds > 1000 || this.m_header.Rounds == 0 ? 1000 : this.m_header.Rounds;
                byte[] newPassword = this.m_header._DerivePassword(
                    Encoding.UTF8.GetBytes(spassword), newSalt, derived_rounds, false );

                // (3) re-encrypt and save the header with the new password
                ResultCode rc = this.m_header.ChangePassword( newPassword );
                if( rc != ResultCode.RESULT_SUCCESS )
                {
                    // The salt is restored on a non-success result too, not just on an exception,
                    // so memory matches what was last saved.
                    this.m_header.Salt = oldSalt;
                    _SetLastError( this.m_header.LastActionError
                        ?? new Exception( "RegenerateSalt: saving the header returned " + rc.ToString() ) );
                }
                return( rc );
            }
            catch( Exception x )
            {
                this.m_header.Salt = oldSalt;
                _SetLastError( x );
                return( ResultCode.RESULT_ERROR );
            }
        }


        public bool CheckPassword()
        {
            return(this.m_header.CheckPassword());
        }
        /// <summary>
        /// Asynchronous variant of <see cref="OpenHeader"/> — runs the blocking header open on a thread-pool thread.
        /// </summary>
        /// <returns>The <see cref="ResultCode"/> of the header open.</returns>
        public async System.Threading.Tasks.Task<ResultCode> OpenHeaderAsync()
        {
            return await System.Threading.Tasks.Task.Run(() => OpenHeader());
        }
        public ResultCode OpenHeader()
        {
            _ResetLastError();
            Stopwatch timer =  Stopwatch.StartNew();
            ResultCode rcHeader;
            try
            {
                rcHeader = this.m_header.Open(false);
            }
            catch(Exception x)
            {
                _SetLastError(x);
                return(ResultCode.RESULT_ERROR);
            }
            timer.Stop();
            long lopenfast = timer.ElapsedMilliseconds;
            timer.Restart();

            switch (rcHeader)
            {
                case ResultCode.RESULT_PASSWORD_WRONG:
                    break;
                case ResultCode.RESULT_SUCCESS:
                    timer.Stop();
                    return (ResultCode.RESULT_SUCCESS);
                default:
                    this._SetLastError( this.m_header.LastActionError ?? new Exception("OpenHeader: m_header.Open returned " + rcHeader.ToString()) )  ;
                    break;
            }
            return(rcHeader);
        }



        /// <summary>
        /// Asynchronous variant of <see cref="OpenEntries(bool,bool)"/> — runs the blocking entry load on a thread-pool thread.
        /// </summary>
        /// <param name="bMetaOnly">True if only the meta data of the containents should be loaded.</param>
        /// <param name="bOpenCache">True if the entries cache will be opened and used.</param>
        /// <returns>A detailed <see cref="OpenEntriesReport"/>.</returns>
        public async System.Threading.Tasks.Task<OpenEntriesReport> OpenEntriesAsync(bool bMetaOnly = false, bool bOpenCache = false)
        {
            return await System.Threading.Tasks.Task.Run(() => OpenEntries(bMetaOnly, bOpenCache));
        }
        public OpenEntriesReport OpenEntries(bool bMetaOnly = false, bool bOpenCache = false)
        {
            _ResetLastError();
            LastOpenEntriesReport = null;

            if( m_storage == null )
                throw new ArgumentException( "Please set Keychain.Storage first (e.g. via KeychainFileExtensions)", "Storage" );
            
            Stopwatch racetimer = Stopwatch.StartNew();
            
            // detailed report (partial failures)
            OpenEntriesReport oReport = new OpenEntriesReport();
            LastOpenEntriesReport = oReport;

            // reset the entry-key fallback flag; GetEntryPassword() may set it while loading entries
            m_bEntryKeyFallbackUsed = false;

            // The cache is opened before the entries. A cache failure is stored in the report and
            // never stops the entry load.
            if( bOpenCache )
            {
                oReport.InfoCacheError = this._OpenCache( bMetaOnly );
            }

            
            racetimer.Restart();

            // iterate a snapshot of the entry ids
            List<string> lEntryIds = new List<string>( m_storage.EnumerateEntryIds() );
            oReport.TotalCount = lEntryIds.Count;
            // The first progress call reports the total with zero completed. Later calls follow
            // each entry, whether it succeeded or failed.
            _ReportEntryLoadProgress( oReport );   // initial progress: total known
            // The loop works on a snapshot of the ids, so changes to storage during the loop do
            // not disturb the enumeration.
            foreach( string guid in lEntryIds )
            {
                int retrycount = 0;
                Exception lastEx = null;
                // Up to 3 attempts are made per entry, but only an exception retries. A null
                // result (wrong key or corrupt data) is recorded once and then breaks out of the
                // loop.
                do
				{
                    try 
                    {
						Exception oLoadFailure;
						GenericEntry oGenericEntry = _LoadEntry( m_storage.GetEntry(guid), guid, bMetaOnly, out oLoadFailure );
                        if( oGenericEntry != null )
                        {
                            if( !bMetaOnly && oGenericEntry.Rounds >= 1000 )
                            {         
                                oGenericEntry.Rounds = 50;
                                oGenericEntry.Save( true, false );  // Save it NOW with the new rounds
                            }
                            // Metadata-only loads count as loaded but are not kept in m_entries.
                            if( !bMetaOnly )
                                m_entries[guid] = oGenericEntry;
                            oReport.LoadedCount++;
                        }
                        else
                        {
                            // the entry exists but could not be loaded (wrong password / corrupt data). Skip  
                            // and continue loading other entries
                            oReport.AddFailure( guid, oLoadFailure );
                        }
                        break;
                    }
                    catch( Exception x )
                    {
                        lastEx = x;
                        retrycount++;
                    }
                }  while(retrycount < 3);

                // A count of 3 can only be reached after three exceptions, because a successful
                // pass breaks out with a lower count.
                if( retrycount >= 3 )
                {
                    // every attempt failed — record it and move on
                    oReport.AddFailure( guid, lastEx );
                }

                _ReportEntryLoadProgress( oReport );   // after EVERY processed entry
            }

            racetimer.Stop();
            // The flag is read only after all entries are processed, because any GetEntryPassword
            // call during the loop may set it.
            oReport.UsedDerivedKeyAsEntryKey = m_bEntryKeyFallbackUsed;
            return oReport;
        }

		/// <summary>
		/// Load a single entry from an externally supplied store (read-only use).
		/// The keychain's entry password is applied exactly as in the normal
		/// entry-open path. Non-read-only stores are wrapped read-only.
		/// Returns null on failure with the failure in <paramref name="error"/>;
		/// the keychain's own last-action error is left untouched.
		/// </summary>
		public GenericEntry LoadEntryFromStore( IContainerStore store, string guid, out Exception error )
		{
			if( store == null ) throw new ArgumentNullException( "store" );
			if( m_header == null )
			{
				error = new InvalidOperationException( "LoadEntryFromStore: no header" );
				return null;
			}
			// No writes ever go through this path; wrap non-read-only stores so a
			// modified entry cannot be written back to the external store.
			IContainerStore use = store.IsReadOnly ? store : new ReadOnlyContainerStore( store );
			try
			{
				return _LoadEntry( use, guid, false, out error );
			}
			catch( Exception x )
			{
				error = x;
				return null;
			}
		}

        /// <summary>
        /// Get an entry and decrypt it on demand
        /// </summary>
        /// <param name="guid">Unique identifier</param>
        /// <param name="error">Exception or null</param>
        /// <returns>Entry or null if error</returns>
        public GenericEntry LoadEntry( string guid, out Exception error )
        {
            error = null;
            // Entries that are already loaded are returned as-is, without decrypting them again.
            // Failed loads are not cached and are retried on the next call.
            if( m_entries.TryGetValue(guid, out var entry) )    // Added to the dictionary while OpenEntries was running
                return(entry);
            else
            {
                if( m_header == null )
                {
                    error = new InvalidOperationException("LoadEntry: no header");
                    return(null);
                }
            
                try 
                {
                    GenericEntry oGenericEntry = _LoadEntry( m_storage.GetEntry(guid), guid, false, out error );
                    if( oGenericEntry != null )
                        m_entries[guid] = oGenericEntry;
                    return( oGenericEntry );
                }
                catch( Exception x )
                {
                    error = x;
                    return( null );
                }
            }
        }


        /// <summary>
        /// Open a specific entry from a store. Returns null on failure — the failure
        /// goes to the out parameter 'error' (never to the internal error channel)
        /// </summary>
        /// <param name="store">Store holding the entry</param>
        /// <param name="guid">Entry Guid</param>
        /// <param name="metaDataOnly">If true, only the entry meta data is loaded</param>
        /// <param name="error">Exception or null</param>
        /// <returns>The Entry object or null on error</returns>
        private GenericEntry _LoadEntry( IContainerStore store, string guid, bool metaDataOnly, out Exception error )
        {
            error = null;
            EncryptedContainer oContainer = new EncryptedContainer();
            oContainer.Bind( store );
            oContainer.Rounds = 50;

            // The same key object is passed on to the entry below as its password, so the entry is
            // created with the current key even when a fallback key unlocked it.
            byte[] derived = GetEntryPassword();
            oContainer.SetPassword( derived, false );

            // If the entry password does not check out, try the known fallback keys
            bool fPasswordWasChanged = false;
            // The current entry password is tried first. Fallback keys are only tried when it
            // fails, and a match sets fPasswordWasChanged so that the entry is re-saved below.
            if( !oContainer.CheckPassword() )
            {
                // Fallback: if one of the known entry key generations matches, accept it
                // and rewrite the entry with the current entry password (self-healing).
                foreach( byte[] oFallbackKey in _GetFallbackEntryKeys() )
                {
                    oContainer.SetPassword( oFallbackKey, false );
                    if( oContainer.CheckPassword() )
                    {
                        fPasswordWasChanged = true;
                        break;
                    }
                }
                if( !fPasswordWasChanged )
                {
                    error = new Exception("Invalid Entry Password for '" + guid + "'");
                    return( null );
                }
            }

            ResultCode rc;
            try
            {
                rc = (ResultCode) oContainer.Open();
            }
            catch( Exception x )
            {
                error = x;
                return( null );
            }
            if( rc != ResultCode.RESULT_SUCCESS )
            {
                error = new Exception("OpenEntries: entry '" + guid + "' Open returned " + rc.ToString() );
                return( null );
            }
            GenericEntry.GenericEntryJsonData oData;
            try
            {
                string json = Encoding.UTF8.GetString( oContainer.GetData() );
                oData = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericEntry.GenericEntryJsonData>( json );
            }
            catch( Exception x )
            {
                error = new Exception("OpenEntries: JSON parse failed for entry '" + guid + "': " + x.Message, x);
                return( null );
            }

            // Polymorphic creation via the (optional) entry factory. If the factory
            // fails or returns nothing, fall back to plain GenericEntry.
            GenericEntry oGenericEntry = null;
            if( DefaultEntryFactory != null )
            {
                // A factory that throws or returns null falls through to the plain GenericEntry. A
                // faulty factory therefore never fails the load.
                try { oGenericEntry = DefaultEntryFactory.CreateEntry( oData.Type, oContainer, oData, derived, this, guid, metaDataOnly ); }
                catch( Exception ) { oGenericEntry = null; }
            }
            if( oGenericEntry == null )
                oGenericEntry = new GenericEntry( oContainer, oData, derived, this, guid, metaDataOnly );
            // The re-save happens only for fully loaded entries. Metadata-only loads never write,
            // so an entry opened with a fallback key stays on the old key until it is fully
            // loaded.
            if( fPasswordWasChanged && !metaDataOnly )
                oGenericEntry.Save( true, true );  // re-encrypt the entry with the current entry password (self-healing)
            return( oGenericEntry );
        }



        /// <summary>
        /// All fallback entry keys known for this keychain: the entry key backups of
        /// the header, then the legacy password (if any).
        /// Used by _LoadEntry() if the effective entry password does not check out.
        /// </summary>
        private List<byte[]> _GetFallbackEntryKeys()
        {
            // Backups come first and the legacy password last, so _LoadEntry tries them in that
            // order and stops at the first match.
            List<byte[]> oList = m_header.GetEntryKeyBackups();
            byte[] legacy = m_header.GetLegacyPassword();
            if( legacy != null && legacy.Length > 0 )
                oList.Add( legacy );
            return( oList );
        }

        /// <summary>
        /// Per-keychain entry encryption key, as provided by the header.
        /// If the header throws an InvalidOperationException, the derived header password
        /// is used instead (and the fallback is recorded for the open report).
        /// </summary>
        internal byte[] GetEntryPassword()
        {
            // If GetPassword throws InvalidOperationException, the derived header key is used
            // instead. If that key is also missing, the original exception is rethrown.
            try
            {
                return m_header.GetPassword();
            }
            catch( InvalidOperationException )
            {
                byte[] oDerivedKey = m_header.GetDerivedPassword();
                if( oDerivedKey == null || oDerivedKey.Length == 0 )
                    throw;                // no derived key => surface the original error
                // This flag is read at the end of OpenEntries and reported as
                // UsedDerivedKeyAsEntryKey. It is reset only at the start of OpenEntries.
                m_bEntryKeyFallbackUsed = true;
                // A copy is returned, so callers cannot alter the header's own derived key through
                // the returned array.
                return( (byte[]) oDerivedKey.Clone() );
            }
        }

        /// <summary>
        /// Ensures that this (already opened) keychain has a usable dedicated entry key
        /// ('entrykey' header field). If such a key is already known, this returns false
        /// without touching anything. Otherwise the current derived header key is pinned into
        /// the header as 'entrykey' and saved immediately. Returns true if the keychain was
        /// migrated (header saved); false if it was already well-defined or the save failed
        /// (LastActionError set).
        /// </summary>
        public bool EnsureEntryKey()
        {
            this._ResetLastError();

            // An already usable 'entrykey' returns false without writing anything. True means the
            // header was migrated and saved.
            if( m_header.HasUsableEntryKey() )
                return( false ); // header 'entrykey' defines the entry key

            // pin the current derived key as the dedicated entry key
            byte[] derived = m_header.GetDerivedPassword();
            if( derived == null || derived.Length == 0 )
            {
                this._SetLastError( "EnsureEntryKey: no derived header key available (header not opened)." );
                return( false );
            }
            try
            {
                m_header.SetData( "entrykey", HeaderEntry.ByteArrayToString( derived ) );

                if( this.SaveHeader() )
                    return( true );

                this._SetLastError( m_header.LastActionError ?? new Exception("EnsureEntryKey: saving the header failed.") );
            }
            catch( Exception x )
            {
                this._SetLastError( x );
            }

            // roll back the in-memory key pin
            try { m_header.RemoveData( "entrykey" ); } catch {}
            return( false );
        }


        /// <summary>
        /// Open the cache for faster access especially for GUI. Returns the Exception on failure
        /// or null on success (also when there is no cache) — OpenEntries() records it in the
        /// open report, a corrupt cache must not brick the keychain
        /// </summary>
		/// <param name="bMetaDataOnly">True if only meta data should be opened</param>
		private Exception _OpenCache( bool bMetaDataOnly )
        {
         	Stopwatch timer = new Stopwatch();
        	timer.Start();
			string cacheloc = m_infoCacheStore != null ? m_infoCacheStore.DisplayLocation : "(no cache store)";
			try
			{
				// The cache uses the entry key, not the header key. If GetEntryPassword throws,
				// the failure is returned as an error rather than thrown.
				byte[] derived = GetEntryPassword();  // same key as entries
				this.m_infocache.SetPassword( derived );
			}
			catch( Exception x )
			{
				return( new Exception("_OpenCache: SetPassword failed for '" + cacheloc + "': " + x.Message, x) );
			}

			// A missing store or a missing cache file returns null, meaning no error.
			if( m_infoCacheStore == null) return( null );	// no cache store? No cache!
			if( !m_infoCacheStore.Exists ) return( null ); //None is also no error
			ResultCode rc;
			try
			{
				rc = this.m_infocache.Open(false);
			}
			catch( Exception x )
			{
				return( new Exception("_OpenCache: Exception opening '" + cacheloc + "': " + x.Message, x) );
			}

			if( rc != ResultCode.RESULT_SUCCESS )
				return( this.m_infocache.LastActionError ?? new Exception("_OpenCache: m_infocache.Open returned " + rc.ToString() + " for '" + cacheloc + "'") )  ;
			timer.Stop();
			return( null );
		}
        /// <summary>
        /// Close the header and the info cache and drop all loaded entries.
        /// </summary>
        public void Close()
        {
            this._ResetLastError();

            try
            {
                m_header.Close();
                if( m_infoCacheStore != null ) m_infocache.Close();

                // Flag a partial failure
                if( m_header.LastActionError != null )
                    _SetLastError( m_header.LastActionError );
                else if( m_infocache.LastActionError != null )
                    _SetLastError( m_infocache.LastActionError );
            }
            catch( Exception x )
            {
                _SetLastError( x );
            }

            // The loaded entries are cleared even when closing failed.
            m_entries.Clear();
        }

        /// <summary>
        /// Derive the key from the password and set it to the header and the info cache
        /// </summary>
        /// <param name="spassword">Password</param>
        public void SetPassword( string spassword )
        {
            byte[] password = Encoding.UTF8.GetBytes( spassword );
            this.SetPassword(password);
        }
        public void SetPassword( byte[] password )
        {
            _ResetLastError();

            if( m_storage == null )
                throw new ArgumentException( "Please set Keychain.Storage first (e.g. via KeychainFileExtensions)", "Storage" );
            
			Stopwatch timer = Stopwatch.StartNew();
            byte[] inputKey;
            try
            {
                // Prefetch must come first, because the derivation reads the header's salt and
                // rounds.
                m_header.Prefetch();   // the derive needs the prefetched rounds + salt
                inputKey = m_header._DerivePassword(password, m_header.Salt, m_header.Rounds > 1000 || m_header.Rounds == 0 ? 1000 : m_header.Rounds, false );
			}
            catch(Exception x)
            {
                this._SetLastError(x);
                return;
            }
            timer.Stop();
            timer.Restart();
            m_header.SetPassword(inputKey);
            // The key-device derivation is tried only when the key-device flag is set and the
            // normal derived key fails the check.
            if( m_header.HasKeyDevicePassword() && !m_header.CheckPassword() ) // key device header: retry with the key device derivation
            {
                inputKey = m_header._DerivePassword(password, m_header.Salt, m_header.Rounds > 1000 ? 1000 : m_header.Rounds, true );
                m_header.SetPassword(inputKey);
            }
            timer.Stop();
            // The info cache gets whichever key the header ended up with.
            m_infocache.SetPassword(inputKey);
        }

        /// <summary>
        /// Set the derived header key directly (no password derivation)
        /// </summary>
        /// <param name="headerDerivedKey">The derived header key</param>
        public void SetDerivedKey( byte[] headerDerivedKey )
        {
            if( m_storage == null )
                throw new ArgumentException( "Please set Keychain.Storage first (e.g. via KeychainFileExtensions)", "Storage" );
            m_header.Prefetch();   // SetDerivedKey() reads m_header.Salt
            m_header.SetDerivedKey( headerDerivedKey );
        }
        /// <summary>
        /// Returns the derived header key
        /// </summary>
        /// <returns>Derived header key or null</returns>
        public byte[] GetDerivedKey()
        {
            return( this.m_header.GetDerivedPassword() );
        }

        /// <summary>
        /// Set the derived header key from its Base64 form
        /// </summary>
        /// <param name="headerDerivedKeyBase64">Base64 encoded derived header key</param>
        public void SetDerivedKey( string headerDerivedKeyBase64 )
        {
            SetDerivedKey( Convert.FromBase64String( headerDerivedKeyBase64 ) );
        }

        /// <summary>
        /// Returns the raw key device GUID of the header
        /// </summary>
        public byte[] GetKeydeviceGUID()
        {
            return( this.m_header.GetKeydeviceGUID() );
        }

        /// <summary>
        /// Returns the key device GUID in the usual 8-4-4-4-12 hex form, or an empty string
        /// if there is no 16 byte GUID
        /// </summary>
        public string GetKeydeviceGuidString()
        {
            byte[] guid = GetKeydeviceGUID();
            // Only exactly 16 bytes are formatted. Dashes follow bytes 3, 5, 7 and 9, which gives
            // the 8-4-4-4-12 layout.
            if( guid == null || guid.Length != 16 )
                return( string.Empty );
            var sb = new StringBuilder(36);
            for( int i = 0; i < 16; i++ )
            {
                sb.Append( guid[i].ToString("x2") );
                if( i == 3 || i == 5 || i == 7 || i == 9 )
                    sb.Append( '-' );
            }
            return( sb.ToString() );
        }

        /// <summary>
        /// Set an already derived header pre-key as password of the header and the info cache
        /// </summary>
        /// <param name="headerPreKey">The header pre-key</param>
        public void SetHeaderPreKey( byte[] headerPreKey )
        {
            if( m_storage == null )
                throw new ArgumentException( "Please set Keychain.Storage first (e.g. via KeychainFileExtensions)", "Storage" );
            m_header.Prefetch();
            m_header.SetPassword( headerPreKey );
            m_infocache.SetPassword( headerPreKey );
        }

        /// <summary>
        /// Returns the derived header key as Base64
        /// </summary>
        /// <returns>Base64 key or null</returns>
        public string GetDerivedKeyBase64()
        {
            byte[] key = this.GetDerivedKey();
            return (key != null) ? Convert.ToBase64String(key) : null;
        }

        /// <summary>
        /// Set the key device GUID
        /// </summary>
        /// <param name="guid16">16 byte array with the key device GUID in raw</param>
        public void SetKeydeviceGUID(byte[] guid16)
        {
            this.m_header.SetKeydeviceGUID( guid16 );
        }


        /// <summary>
        /// Save the header
        /// </summary>
        /// <returns>true on success</returns>
        public bool SaveHeader()
        {
            return( this.m_header.Save( true, false ) );
        }
        public void SetKeyDevicePassword(bool on)
        {
            this.m_header.SetKeyDevicePassword(on);
        }


        /// <summary>
        /// Derives the header's pre-key from the given password and the header's salt,
        /// using the header's round count (1000 if it is 0 or above 1000).
        /// </summary>
        /// <param name="password">User's keychain password (UTF-8 encoded bytes)</param>
        /// <returns>header pre-key, or null if the password or the header salt is missing</returns>
        public byte[] GetHeaderPreKey(byte[] password)
        {
            if( password == null )
                return null;
            if( m_header == null )
                return null;

            byte[] salt = m_header.Salt;
            if( salt == null )
                return null;

            int rounds = (m_header.Rounds > 1000 || m_header.Rounds == 0) ? 1000 : m_header.Rounds;
            return( m_header._DerivePassword(password, salt, rounds, false ) );
        }


        /// <summary>
        /// Convenience overload that returns the pre-key as a 64-char lowercase hex string.
        /// </summary>
        /// <param name="password">User's keychain password (UTF-8 encoded bytes)</param>
        /// <returns>64-char hex string of the pre-key, or null if not derivable</returns>
        public string GetHeaderPreKeyHex(byte[] password)
        {
            byte[] pre = GetHeaderPreKey(password);
            // Only a 32-byte pre-key is formatted, which gives 64 characters. Any other length
            // returns null.
            if( pre == null || pre.Length != 32 )
                return null;
            var sb = new StringBuilder(64);
            for( int i = 0; i < 32; i++ )
                sb.Append(pre[i].ToString("x2"));
            return sb.ToString();
        }


        /// <summary>
        /// Derives the 10-character ASCII 2FA secret from password + header salt:
        /// SHA-256 applied 100 times, then 10 characters of the lowercase hex form
        /// starting at index 8.
        /// </summary>
        /// <param name="passwordUtf8">Password as UTF-8 bytes, must not be empty</param>
        /// <returns>10-byte ASCII buffer, null if the password or the header salt is missing</returns>
        public byte[] Get2FASecretAscii(byte[] passwordUtf8)
        {
            if( passwordUtf8 == null || passwordUtf8.Length == 0 )
                return null;
            if( m_header == null )
                return null;

            byte[] salt = m_header.Salt;
            if( salt == null || salt.Length == 0 )
                return null;

            // password bytes followed by the salt
            byte[] concatenated = new byte[passwordUtf8.Length + salt.Length];
            Buffer.BlockCopy(passwordUtf8, 0, concatenated, 0, passwordUtf8.Length);
            Buffer.BlockCopy(salt, 0, concatenated, passwordUtf8.Length, salt.Length);

            using( var sha = SHA256.Create() )
            {
                // Iteration 1
                byte[] x = sha.ComputeHash(concatenated);
                // Iterations 2-100: x = SHA256(x) on the previous raw hash
                for( int i = 1; i < 100; i++ )
                {
                    x = sha.ComputeHash(x);
                }

                // Convert to lowercase hex string with 64 chars
                var hexBuilder = new StringBuilder(64);
                for( int i = 0; i < x.Length; i++ )
                    hexBuilder.Append(x[i].ToString("x2"));
                string hex = hexBuilder.ToString();

                // 10 characters starting at index 8
                string tenChars = hex.Substring(8, 10);
                return Encoding.ASCII.GetBytes(tenChars);
            }
        }

        /// <summary>
        /// Convenience overload that returns the 2FA secret as Base32-encoded
        /// uppercase string without padding.
        /// </summary>
        /// <param name="passwordUtf8">Password as UTF-8 bytes</param>
        /// <returns>Base32-encoded string (uppercase, no padding), or null</returns>
        public string Get2FASecretBase32(byte[] passwordUtf8)
        {
            byte[] ascii = Get2FASecretAscii(passwordUtf8);
            if (ascii == null)
                return null;
            return _Base32Encode(ascii);
        }

        /// <summary>
        /// Returns the 2FA encryption password: the user password followed by the
        /// 10-byte ASCII 2FA secret.
        /// </summary>
        /// <param name="userPasswordUtf8">UTF-8 encoded user password, must not be empty</param>
        /// <returns>Concatenation: userPassword + 10-byte ASCII secret, or null</returns>
        public byte[] Build2FAEncryptionPassword(byte[] userPasswordUtf8)
        {
            byte[] ascii = Get2FASecretAscii(userPasswordUtf8);
            if (ascii == null)
                return null;
            // This relies on Get2FASecretAscii having returned non-null, which already means
            // userPasswordUtf8 is non-null and non-empty.
            byte[] combined = new byte[userPasswordUtf8.Length + ascii.Length];
            Buffer.BlockCopy(userPasswordUtf8, 0, combined, 0, userPasswordUtf8.Length);
            Buffer.BlockCopy(ascii, 0, combined, userPasswordUtf8.Length, ascii.Length);
            return combined;
        }

        /// <summary>
        /// RFC 4648 Base32 encoder without padding (uppercase alphabet, 5-bit groups).
        /// </summary>
        /// <param name="data">Raw bytes; null or length 0 returns an empty string</param>
        /// <returns>Base32-encoded string (A-Z + 2-7) without '=' padding</returns>
        private static string _Base32Encode( byte[] data )
        {
            if( data == null || data.Length == 0 )
                return string.Empty;

            // The capacity is the number of output characters, rounded up: 10 bytes give (80+4)/5
            // = 16.
            var result = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0;
            int bitsInBuffer = 0;

            foreach( byte b in data )
            {
                buffer = (buffer << 8) | b;
                bitsInBuffer += 8;
                // Each byte shifts 8 bits in, and every full 5-bit group is emitted from the top.
                // Example: for the 10-byte secret, 80 bits give exactly 16 characters, so no
                // padding character is needed.
                while( bitsInBuffer >= 5 )
                {
                    bitsInBuffer -= 5;
                    int groupIndex = (buffer >> bitsInBuffer) & 0x1F;
                    result.Append( "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[groupIndex] );
                }
            }
            if( bitsInBuffer > 0 )
            {
                // Leftover bits (1 to 4) are left-aligned into one last 5-bit group, padded with
                // zero bits on the right. No '=' is appended.
                int groupIndex = (buffer << (5 - bitsInBuffer)) & 0x1F;
                result.Append( "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[groupIndex] );
            }

            return result.ToString();
        }


        /// <summary>
        /// Enable or disable the two-factor password on the header
        /// </summary>
        /// <param name="on">True to enable 2FA on this file, otherwise disable it</param>
        public void SetTwoFactorPassword( bool on )
        {
            m_header.SetTwoFactorPassword(on);
        }




        /// <summary>
        /// Returns the encryption info for a password encrypted header stream 
        /// without opening the file (reads the first 20 bytes).
        /// </summary>
        /// <param name="s">Header stream positioned at the beginning</param>
        /// <returns>"Argon2id" or "PBKDF2 (legacy)", or "Unknown" if not readable</returns>
        public static string GetEncryptionInfo(Stream s)
        {
            try
            {
                byte[] hdr = new byte[20];
                int off = 0;
                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until all 20 are filled. A stream shorter than 20 bytes yields "Unknown".
                while (off < hdr.Length)
                {
                    int n = s.Read(hdr, off, hdr.Length - off);
                    if (n <= 0)
                        return "Unknown";
                    off += n;
                }
                // byte 19 == 'a' marks an Argon2id header
                return (hdr[19] == (byte) 'a') ? "Argon2id" : "PBKDF2 (legacy)";
            }
            catch
            {
                return "Unknown";
            }
        }


        /// <summary>
        /// Returns the encryption info for a password encrypted header
        /// without opening the file
        /// </summary>
        public static string GetEncryptionInfo( IContainerStore headerStore )
        {
            try
            {
                if( headerStore == null || !headerStore.Exists )
                    return "Unknown";
                long len;
                using( Stream s = headerStore.OpenRead(out len) )
                    return GetEncryptionInfo(s);
            }
            catch
            {
                return "Unknown";
            }
        }


        /// <summary>
        /// Reads the first 52 bytes of the header, checks the "EC0" magic and returns the
        /// first {GENERATION_FINGERPRINT_HEX_LENGTH} hex chars of SHA-256 over bytes 20..51.
        /// </summary>
        /// <param name="s">Header stream positioned at the beginning</param>
        /// <returns>16 lowercase hex chars or null if not derivable</returns>
        public static string GetGenerationFingerprint(Stream s)
        {
            try
            {
                byte[] pub = new byte[52];
                int off = 0;
                // The loop reads until all 52 bytes are in, because a short read is legal. A
                // header shorter than 52 bytes gives null.
                while (off < pub.Length)
                {
                    int n = s.Read(pub, off, pub.Length - off);
                    if (n <= 0)
                        return null;
                    off += n;
                }
                if (pub[0] != (byte) 'E' || pub[1] != (byte) 'C' || pub[2] != (byte) '0')
                    return null;

                // Bytes 20..51 (32 bytes) are hashed. The "EC0" check above only guards the first
                // three bytes.
                byte[] dk = new byte[32];
                Array.Copy(pub, 20, dk, 0, 32);
                byte[] hash;
                using (var sha = SHA256.Create())
                    hash = sha.ComputeHash(dk);
                Array.Clear(dk, 0, dk.Length);

                var sb = new StringBuilder(GENERATION_FINGERPRINT_HEX_LENGTH);
                // Each hash byte yields two hex characters, so half of
                // GENERATION_FINGERPRINT_HEX_LENGTH bytes are needed: 8 bytes give 16 characters.
                for (int i = 0; i < GENERATION_FINGERPRINT_HEX_LENGTH / 2; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Returns the generation fingerprint of a header store
        /// </summary>
        /// <returns>16 lowercase hex chars or null if not derivable</returns>
        public static string GetGenerationFingerprint(IContainerStore headerStore)
        {
            try
            {
                if( headerStore == null || !headerStore.Exists )
                    return null;
                long len;
                using( Stream s = headerStore.OpenRead(out len) )
                    return GetGenerationFingerprint(s);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Close an entry
        /// </summary>
        /// <param name="entry">The entry to close</param>
        public void CloseEntry(GenericEntry entry )
        {
            this._ResetLastError();

            try
            {
                entry.Close();
                if (entry.LastActionError != null)
                    this._SetLastError(entry.LastActionError);
            }
            catch (Exception x)
            {
                this._SetLastError(x);
            }
        }
        /// <summary>
        /// Attach an Entry to the Keychain
        /// The entry gets the new encryption format and the keychain's entry password
        /// </summary>
        /// <param name="entry">The entry being added to the list</param>
        public void AttachEntry(GenericEntry entry)
        {
            this._ResetLastError();

            try
            {
                entry.UseNewEncryptionFormat();
                entry.Rounds = 50;

                entry.SetKeychain( this, "" );
                entry.SetPassword( GetEntryPassword() );

                // An entry with an existing guid replaces the earlier one.
                this.m_entries[entry.GetGuid()] = entry;
            }
            catch( Exception x )
            {
                this._SetLastError(x);
            }
        }
        /// <summary>
        /// Delete an entry from the keychain list
        /// </summary>
        /// <param name="entry">The entry to be deleted</param>
        public void DeleteEntry(GenericEntry entry)
        {
            this._ResetLastError();
            try
            {
                // Removal from memory happens before the storage delete, so a failed storage
                // delete still drops the entry from the list.
                if( m_entries.ContainsKey(entry.GetGuid()) )
                    m_entries.Remove(entry.GetGuid());

                m_storage.DeleteEntry(entry.GetGuid());           // works for file- and provider-based storage
            }
            catch( Exception x )
            {
                this._SetLastError(x);
            }
        }

        /// <summary>
        /// Gets the Header Container for access to e.g. 
        /// header plain data, debugging info 
        /// and advanced header controls like
        /// two-factor authentication, key device password
        /// </summary>
        /// <returns>Keychains HeaderEntry container</returns>
        public HeaderEntry Header
        {
            get { return(this.m_header);  }
        }
        public InfoCacheEntry InfoCache
        {
            get { return(this.m_infocache); }
        }
        /// <summary>
        /// Get the Handle (reference) of a loaded entry
        /// </summary>
        /// <param name="title">The entry's title, optionally followed by " {guid}"</param>
        /// <returns>Reference to the entry or null</returns>
        public GenericEntry GetEntry(string title)
        {
            string stringGuid="";
            // look for a match by title
            foreach (GenericEntry entry in m_entries.Values)
            {
                // A title match takes the first hit. When titles are duplicated, the "title
                // {guid}" form is the way to pick a specific entry.
                if (entry.Title == title || entry.Title + " {" + entry.Guid + "}" == title)
                {
                    stringGuid = entry.GetGuid();
                    break;
                }
            }

            if (stringGuid.Length != 0)
                return m_entries[stringGuid];

            return (null);
        }


        public Dictionary<string,GenericEntry> GetEntries()
        {
            return(this.m_entries);
        }

        /// <summary>
        /// Loaded entries of the keychain.
        /// </summary>
        public Dictionary<string,GenericEntry> Entries
        {
            get { return( this.m_entries ); }
        }

        /// <summary>
        /// Guids of all loaded entries that carry a binary attachment ('binaryfilename' set)
        /// marked for cloud sync ('binaryfile_cloudsync' == "1").
        /// </summary>
        public List<string> CollectAttachmentGuidsToSync()
        {
            List<string> oGuids = new List<string>();
            foreach( GenericEntry oEntry in m_entries.Values )
            {
                if( string.IsNullOrEmpty( oEntry.GetData("binaryfilename", "") ) )
                    continue;   // no binary attachment
                if( oEntry.GetData("binaryfile_cloudsync", "0") != "1" )
                    continue;   // not marked for sync
                oGuids.Add( oEntry.Guid );
            }
            return( oGuids );
        }

        /// <summary>
        /// Current UI/user language. Default "en".
        /// </summary>
        public static string LanguageCode { get; set; } = "en";
    }


	/// <summary>
	/// Type-safe helper methods for Keychain-to-Entry access
	/// </summary>
	public static class KeychainExtensions
	{
		/// <summary>
		/// Returns a list with the entries of the given type
		/// </summary>
		/// <param name="kc">Keychain on which the query is applied</param>
		/// <param name="type">Entry type; entries of this type will be returned (null matches no entry) see property 'Type' of entries</param>
		/// <returns>Iterable list with entries (original type pointers) containing all requested elements</returns>
		public static List<GenericEntry> GetEntriesByType( this Keychain kc, int? type )
		{
			var oList = new List<GenericEntry>();
			foreach( KeyValuePair<string,GenericEntry> oElem in kc.Entries )
			{
				// The comparison uses the nullable type, so a null type matches only entries whose
				// Type is null.
				if( oElem.Value.Type == type )
					oList.Add( oElem.Value );
			}
			return( oList );
		}

		/// <summary>
		/// Returns all entries of a certain category as a list with Element pointers (not copies)
		/// </summary>
		/// <param name="kc">Keychain on which the query is applied</param>
		/// <param name="sCategory">User defined category {App,Business,Finance,Household,...}</param>
		/// <returns>Iterable list with entries (original type pointers) containing all requested elements</returns>
		public static List<GenericEntry> GetEntriesByCategory( this Keychain kc, string sCategory )
		{
			var oList = new List<GenericEntry>();
			foreach( KeyValuePair<string,GenericEntry> oElem in kc.Entries )
			{
				if( oElem.Value.GetData( "category", "" ) == sCategory )
					oList.Add( oElem.Value );
			}
			return( oList );
		}

		/// <summary>
		/// Returns the entries filtered by type, category and text as a list with Element pointers (not copies)
		/// </summary>
		/// <param name="kc">Keychain on which the query is applied</param>
		/// <param name="type">Entry type (0 = All) see property 'Type' of entries</param>
		/// <param name="sCategory">User defined category {App,Business,Finance,Household,...} or empty to don't filter</param>
		/// <param name="sFilter">Text filter or empty to don't filter</param>
		/// <param name="fSort">Sorts the list by the entry title</param>
		/// <returns>Iterable list with entries (original type pointers) containing all requested elements</returns>
		public static List<GenericEntry> GetEntriesFiltered( this Keychain kc,  int type=0, string sCategory="", string sFilter="", bool fSort=false )
		{
			var oList = new List<GenericEntry>();
			foreach( KeyValuePair<string,GenericEntry> oElem in kc.Entries )
			{
				// Step 1: Filter by type
				if( type == 0 || oElem.Value.Type == type )
				{
					// Step 2: Filter by category
					if( sCategory == "" || oElem.Value.GetData( "category", "" ) == sCategory ) 
					{
						// Step 3: Filter by text
						if( sFilter == "" || oElem.Value.MatchSimple( sFilter ) )
							oList.Add( oElem.Value );
					}
				}
			}
			// Step 4: Sort by entry title
			if( fSort ) oList.Sort( delegate(GenericEntry x, GenericEntry y) { return x.Title.CompareTo( y.Title); } );
			return( oList );
		}

		/// <summary>
		/// Return a list with categories - as unique key: no category can exist twice across two elements
		/// </summary>
		/// <param name="kc">Keychain on which the query is applied</param>
		/// <returns>List of category keywords as string</returns>
		public static List<string> GetCategories( this Keychain kc )
		{
			var oCatList = new List<string>();
			foreach( KeyValuePair<string,GenericEntry> oElem in kc.Entries )
			{
				string sCategory = oElem.Value.GetData( "category", "" );
				// Categories are kept in order of first appearance, and an empty category is
				// skipped.
				if( sCategory != "" && !oCatList.Contains( sCategory ) )
					 oCatList.Add( sCategory );
			}
			return( oCatList );
		}
	}
} 
