/*
 * Models a legacy keychain entry and the ".deleted" marker files that flag a keychain as removed,
 * plus an immutable result object for opening a keychain. A KeychainInfoLegacy is built in one of
 * two ways. From a file path, its location comes from prefix-matching the directory against the
 * documents and AppData keychain folders. From a managed cloud-backed file, it is always placed in
 * AppData. Every marker helper writes the same small JSON body with a deleted_at timestamp taken
 * from NTPServerRequest.Get(). KeychainOpenResult instances come only from its static factory
 * methods.
 */
using Quatetec.AppBase;
using Quatetec.Cloud;
using Quatetec.Encryption;
using Quatetec.Util;
using System;
using System.Collections.Generic;
using System.IO;

namespace Quatetec
{
    public class KeychainInfoLegacy : KeychainInfo
    {
        protected DateTime m_tModifiedTime;
        public const int GLITCHSECONDS = 17;
        public const string DELETEDMARKER_EXTENSION = "deleted";

        /// <summary>
        /// Views the shared cloud item as a CloudFile; the getter casts, so it expects either null
        /// or a CloudFile in that slot, and a non-null value counts as present in the cloud for
        /// BasicSyncState.
        /// </summary>
        public CloudFile CloudFile
        {
            get { return (CloudFile)_cloudItem; }
            set { _cloudItem = value; }
        }

        /// <summary>
        /// Stays Pending until the first cloud refresh has been flagged for this entry; after that
        /// the state comes from _GetFromInfo using local availability and whether a cloud file is
        /// attached.
        /// </summary>
        public override Quatetec.Cloud.BasicSyncState BasicSyncState
        {
            get
            {
                if (!IsInitialCloudRefreshDone)
                    return BasicSyncState.Pending;

                return _GetFromInfo(IsAvailable, CloudFile != null);
            }
        }

        public KeychainInfoLegacy(string sFilePath, DateTime? tModifiedTime = null)
            : base(sFilePath)
        {
            m_sFilePath = sFilePath;
            Location = _DetermineLocation(sFilePath);
        }

        /// <summary>
        /// Determines which location (MyDocuments, AppData or custom) a keychain file belongs to based on its path.
        /// </summary>
        private static KeychainLocation _DetermineLocation(string sFilePath)
        {
            try
            {
                string sDir = System.IO.Path.GetDirectoryName(sFilePath);

                string sDocuments = AppBase.AppBase.Singleton.MyDocumentsPath;
                if (!string.IsNullOrEmpty(sDocuments) &&
                    sDir.StartsWith(sDocuments, StringComparison.OrdinalIgnoreCase))
                {
                    return KeychainLocation.Documents;
                }

                string sAppData = KeychainListWindows.GetAppDataKeychainsPath();
                if (!string.IsNullOrEmpty(sAppData) &&
                    sDir.StartsWith(sAppData, StringComparison.OrdinalIgnoreCase))
                {
                    return KeychainLocation.AppData;
                }
            }
            catch
            {
            }

            return KeychainLocation.Custom;
        }

        /// <summary>
        /// The extension test is exact and case-sensitive, so "x.ESF" is not recognised; a null or
        /// empty path gives false. IsKeychain below applies the same rule to ".spm".
        /// </summary>
        public bool IsEsf
        {
            get
            {
                return m_sFilePath != null
                       && m_sFilePath != ""
                       && System.IO.Path.GetExtension(m_sFilePath) == ".esf";
            }
        }

        public bool IsKeychain
        {
            get
            {
                return m_sFilePath != null
                       && m_sFilePath != ""
                       && System.IO.Path.GetExtension(m_sFilePath) == ".spm";
            }
        }

        /// <summary>
        /// Drops the directory and the extension, e.g. "C:\Keys\Work.spm" gives "Work.deleted".
        /// </summary>
        public static string GetDeletedMarkerFilename(string sFileName)
        {
            return System.IO.Path.GetFileNameWithoutExtension(sFileName) + "." + DELETEDMARKER_EXTENSION;
        }

        /// <summary>
        /// Writes into the system temp folder and overwrites any file of that name, so the
        /// timestamp is always fresh.
        /// </summary>
        public static string CreateDeletedMarkerTempFile(string sFileName)
        {
            string sMarkerFilename = GetDeletedMarkerFilename(sFileName);
            string sTime = NTPServerRequest.Get().ToString("yyyy-MM-ddTHH:mm:ssZ");

            string sFullPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), sMarkerFilename);
            File.WriteAllText(sFullPath, string.Concat("{ \"deleted_at\" : \"", sTime, "\" }"));
            return sFullPath;
        }

        /// <summary>
        /// Writes into the documents folder but leaves an existing marker untouched, keeping its
        /// first deletion time; the path is returned in both cases.
        /// </summary>
        public static string CreateDeletedMarkerFile(string sFileName)
        {
            string sMarkerFilename = GetDeletedMarkerFilename(sFileName);
            string sTime = NTPServerRequest.Get().ToString("yyyy-MM-ddTHH:mm:ssZ");

            string sFullPathInMyDocs = System.IO.Path.Combine(AppBase.AppBase.Singleton.MyDocumentsPath, sMarkerFilename);
            if (!File.Exists(sFullPathInMyDocs))
            {
                File.WriteAllText(sFullPathInMyDocs, string.Concat("{ \"deleted_at\" : \"", sTime, "\" }"));
            }

            return sFullPathInMyDocs;
        }

        /// <summary>
        /// Entries from a managed file are treated as AppData whatever their local path is.
        /// </summary>
        public KeychainInfoLegacy(ManagedFile file)
            : base(file.LocalFilePath)
        {
            CloudFile = file.CloudFile;
            Location = KeychainLocation.AppData;
        }

        /// <summary>
        /// Names the marker after Name rather than the file name. Only Documents keychains use the
        /// documents folder; AppData and Custom both use the AppData keychains folder, which is
        /// created first if missing.
        /// </summary>
        private string _CreateDeletedMarkerFile()
        {
            string sMarkerFilename = Name + "." + DELETEDMARKER_EXTENSION;
            string sTime = NTPServerRequest.Get().ToString("yyyy-MM-ddTHH:mm:ssZ");

            string sFolder = (Location == KeychainLocation.Documents) 
                ? AppBase.AppBase.Singleton.MyDocumentsPath
                : KeychainListWindows.GetAppDataKeychainsPath();

            System.IO.Directory.CreateDirectory(sFolder);
            string sFullPath = System.IO.Path.Combine(sFolder, sMarkerFilename);

            if (!File.Exists(sFullPath))
                File.WriteAllText(sFullPath, string.Concat("{ \"deleted_at\" : \"", sTime, "\" }"));

            return sFullPath;
        }

        public void DeleteLocalFiles()
        {
            // A documents keychain whose containing folder has the keychain's own name, e.g.
            // ...\Work\Work.spm for Name "Work", is removed with that folder recursively, and no
            // per-file deletion follows.
            if (Location == KeychainLocation.Documents)
            {
                var dirInfo = new DirectoryInfo(FilePath);
                string sParentDir = dirInfo.Parent?.Name;
                if (!string.IsNullOrEmpty(sParentDir) && sParentDir == Name)
                {
                    dirInfo.Parent.Delete(true);
                    return;
                }
            }

            if (Name == "")
                return;

            foreach (string sFile in GetLocalFiles(true, true, true))
                File.Delete(sFile);

            // The info cache file is named from Name and lives in this keychain's Path; it is
            // deleted only if present.
            string sInfoCacheFilename = System.IO.Path.Combine(this.Path, FileKeychainStorage.InfoCacheFileName(this.Name));
            if (File.Exists(sInfoCacheFilename))
                File.Delete(sInfoCacheFilename);
        }

        /// <summary>
        /// A null Name gives just "(Legacy)"; otherwise e.g. "Work (Legacy)".
        /// </summary>
        public override string ToString()
        {
            string name = Name;
            if (name == null)
                return "(Legacy)";
            return name + " (Legacy)";
        }
    }

    // Result of opening a keychain, including the counts of loaded and failed entries
    public sealed class KeychainOpenResult
    {
        public KeychainOpenStatus Status { get; private set; }
        public bool IsSuccess { get { return Status == KeychainOpenStatus.Success; } }

        /// <summary>
        /// The occurred exception when Status is not Success
        /// </summary>
        public System.Exception Error { get; private set; }

        /// <summary>
        /// Number of entries the keychain holds
        /// </summary>
        public int EntriesTotal { get; private set; }

        /// <summary>
        /// Number of entries that were loaded
        /// </summary>
        public int EntriesLoaded { get; private set; }

        /// <summary>
        /// Number of entries that could not be loaded
        /// </summary>
        public int EntriesFailed { get; private set; }

        /// <summary>
        /// True whenever at least one entry failed, independent of Status, so a Success can also be
        /// partial.
        /// </summary>
        public bool IsPartial { get { return EntriesFailed > 0; } }

        /// <summary>
        /// The IDs of the entries that were not loaded
        /// </summary>
        public IList<string> FailedEntryIds { get; private set; }

        /// <summary>
        /// The report of the open operation, if any
        /// </summary>
        public OpenEntriesReport Report { get; private set; }

        /// <summary>
        /// Info cache error of the report
        /// </summary>
        public System.Exception InfoCacheError
        {
            // Null when no report was attached, as for every result built through CreateError.
            get { return Report == null ? null : Report.InfoCacheError; }
        }

        /// <summary>
        /// The failed-ID list starts empty, so results without a report expose an empty list rather
        /// than null.
        /// </summary>
        private KeychainOpenResult()
        {
            FailedEntryIds = new List<string>();
        }

        /// <summary>
        /// A null report yields a success with all counts zero. Otherwise the counts, failed IDs
        /// and report are taken from it; e.g. TotalCount 10 with FailedCount 2 makes IsPartial
        /// true.
        /// </summary>
        public static KeychainOpenResult CreateSuccess(OpenEntriesReport report)
        {
            var result = new KeychainOpenResult();
            result.Status = KeychainOpenStatus.Success;

            if (report != null)
            {
                result.Report = report;
                result.EntriesTotal = report.TotalCount;
                result.EntriesLoaded = report.LoadedCount;
                result.EntriesFailed = report.FailedCount;
                result.FailedEntryIds = report.GetFailedEntryIds();
            }

            return result;
        }

        /// <summary>
        /// A Success status passed in is turned into Error, so an error result never reports
        /// IsSuccess.
        /// </summary>
        public static KeychainOpenResult CreateError(KeychainOpenStatus status, System.Exception error)
        {
            return new KeychainOpenResult
            {
                Status = status == KeychainOpenStatus.Success ? KeychainOpenStatus.Error : status,
                Error = error
            };
        }

        /// <summary>
        /// No exception is attached, so GetErrorText falls back to the status name.
        /// </summary>
        public static KeychainOpenResult CreateWrongPassword()
        {
            return CreateError(KeychainOpenStatus.WrongPassword, null);
        }

        public static KeychainOpenResult CreateLegacyFormat(string magic)
        {
            return CreateError(KeychainOpenStatus.LegacyFormat,
                new System.InvalidOperationException(
                    "Legacy container format " + magic + " - open the keychain once with a current Windows SPM to convert it"));
        }

        public string GetErrorText()
        {
            if (Error != null && !string.IsNullOrEmpty(Error.Message))
                return Error.Message;

            return Status.ToString();
        }

        /// <summary>
        /// Counts are appended only when a total or failure is set, e.g. 8 of 10 loaded with 2
        /// failed gives "Success (8/10 entries, 2 failed)". When Error is set, its type name and
        /// message follow.
        /// </summary>
        public override string ToString()
        {
            string result = Status.ToString();
            if (EntriesTotal > 0 || EntriesFailed > 0)
            {
                result += " (" + EntriesLoaded + "/" + EntriesTotal + " entries";
                if (EntriesFailed > 0)
                    result += ", " + EntriesFailed + " failed";
                result += ")";
            }
            if (Error != null)
                result += " " + Error.GetType().Name + ": " + Error.Message;

            return result;
        }
    }
}
