/*
 * Represents one file of a managed folder that may exist locally, in the cloud, or both, and
 * derives its sync state from these. The local time comes from the parent folder's ModifiedTimes
 * store rather than the file system. It is compared with the cloud file's Modified time, and
 * differences within GLITCHSECONDS count as in sync. NeedUpload and NeedDownload recompute that
 * state on every call.
 */
using System;
using System.IO;
using Quatetec.Util;

namespace Quatetec.Cloud
{
    /// <summary>
    /// A managed file within a managed folder
    /// </summary>
    public class ManagedFile : ManagedItem
    {
        private CloudFile _cloudFile;
        /// <summary>
        /// Null when the file is known only from the cloud.
        /// </summary>
        private FileInfo _localInfo;

        public const int GLITCHSECONDS = 17;  // we ignore deltas in that range, due to jumping timestamps on android

        public CloudFile CloudFile { get { return _cloudFile; } }

        public SyncState SyncState {
            get {
                return _GetSyncState();
            }
        }

        public bool NeedUpload {
            get {
                var state = _GetSyncState();
                return state == SyncState.LocalOnly || state == SyncState.RemoteOutdated;
            }
        }

        public bool NeedDownload
        {
            get
            {
                var state = _GetSyncState();
                return state == SyncState.RemoteOnly || state == SyncState.LocalOutdated;
            }
        }

        public long? LocalFileSize { get {
                return _localInfo == null ? null : (long?) _localInfo.Length;
            }
        }

        public FileInfo LocalInfo {
            get { return _localInfo; }
        }
        public string LocalFilePath { get { return _GetLocalFilePath(); } }

        /// <summary>
        /// Cloud-only start: the local FileInfo stays null until SetLocalFile is called.
        /// </summary>
        public ManagedFile(CloudFile cloudfile, ManagedFolder parentFolder ) : base(parentFolder, cloudfile.FileName)
        {
            _cloudFile = cloudfile;
        }

        public ManagedFile(FileInfo fileinfo, ManagedFolder parentFolder) : base(parentFolder, fileinfo.Name) {
            _localInfo = fileinfo;
        }

        public void SetCloudFile(CloudFile cloudfile) {
            _cloudFile = cloudfile;
        }

        /// <summary>
        /// Passing modified records the time together with the FileInfo, and that save happens at
        /// once. Without both values, the stored time is left unchanged.
        /// </summary>
        public void SetLocalFile(FileInfo fileInfo,  DateTime? modified = null) {
            _localInfo = fileInfo;

            //modified param avoids wrong states due to access delay when setting it after fileinfo was set: 
            if (fileInfo != null && modified != null)
                this.LocalModified = modified.Value;
        }

        public bool IsLocalAvailable {
            get {
                try
                {
                    // Having a FileInfo is not enough; the file must still exist on disk, and any
                    // exception counts as not available.
                    return _localInfo != null && File.Exists(_localInfo.FullName);
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsCloudAvailable { get { return _cloudFile != null; } }


        private string _GetLocalFilePath()
        {
            string sPath;
            if (_localInfo == null) {
                // Without a local file, this is the path the file would have inside the parent
                // folder.
                sPath = Path.Combine(_parentFolder.LocalPath, Name);
            }
            else {
                sPath = _localInfo.FullName;
            }

            return CloudFileManager.FixPath(sPath);
        }

        public DateTime LocalModified {
            get {
                // Looked up by name in the folder's store, so it reflects the recorded time, not
                // the file's current last write time.
                return _parentFolder.ModifiedTimes[_name];
            }
            set {
                _parentFolder.ModifiedTimes[_name] = value;
                //Immediately write! to fix async/save race with local delete (see DeletedItems)
                _parentFolder.ModifiedTimes.Save();
            }
        }

        /// <summary>
        /// Records the time returned by NTPServerRequest.Get() as the local modified time, and the
        /// setter saves it.
        /// </summary>
        public void SetLocalModifiedNow() {
            LocalModified = NTPServerRequest.Get();
        }

        public DateTime RemoteModified
        {
            get
            {
                if (_cloudFile == null)
                    return DateTime.MinValue;
                return _cloudFile.Modified;
            }
        }

        private SyncState _GetSyncState()
        {
            var local = IsLocalAvailable;
            if (_cloudFile != null) {
                if (local) {
                    //Compare last modified values
                    var localModified = LocalModified;
                    var remoteModified = _cloudFile.Modified;
                    // E.g. local 10:00:00 and remote 10:00:15 count as in sync, while remote
                    // 10:00:30 gives LocalOutdated and so NeedDownload.
                    if (Math.Abs((remoteModified - localModified).TotalSeconds) <= GLITCHSECONDS) {
                        return SyncState.InSync;
                    }
                    if (localModified < remoteModified)
                        return SyncState.LocalOutdated;
                    if (localModified > remoteModified)
                        return SyncState.RemoteOutdated;
                }
                else {
                    // Our local copy is not existing, but cloudfile exists
                    return SyncState.RemoteOnly;
                }
            }
            else {
                //Cloudfile is not existing
                if (local)
                    return SyncState.LocalOnly;
            }
            // Reached only when neither a local nor a cloud copy exists.
            return SyncState.Unknown;
        }

    }
}
