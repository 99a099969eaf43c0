using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quatetec.AppBase;
using Quatetec.Util;

namespace Quatetec.Cloud
{
    public partial class ManagedFolder : ManagedItem
    {
        #region Fields

        // the cloud folder
        private CloudFolder _cloudFolder;

        // the local info
        private DirectoryInfo _localInfo;

        // reference to file manager
        private CloudFileManager _manager;

        // the subfolders of this folder
        private Dictionary<string, ManagedFolder> _folders;

        // the files of this folder
        private Dictionary<string, ManagedFile> _files;

        // the modified times of the items in this folder
        FileModifiedStorage _modifiedTimes;

        // the dictionary with the deleted items in this directory
        DeletedItems _deletedItems;

        // the cloud file with the deleted items of this folder
        ManagedFile _deletedItemsFile;

        // the container for this folder
        ManagedFileContainer _container;

        // the cloud file for the container in this folder
        ManagedFile _containerFile;

        // is initialized
        bool _isInitialized;

        #endregion

        #region Properties

        /// <summary>
        /// gets all subfolders
        /// </summary>
        public Dictionary<string, ManagedFolder> Folders
        {
            get { return _folders; }
        }

        /// <summary>
        /// gets all files
        /// </summary>
        public Dictionary<string, ManagedFile> Files
        {
            get { return _files; }
        }

        /// <summary>
        /// gets the file with the given file name if contained
        /// </summary>
        public ManagedFile GetFile(string filename)
        {
            ManagedFile result;
            if (!_files.TryGetValue(filename, out result))
                return null;

            return result;
        }

        /// <summary>
        /// gets the folder with the given folder name if contained
        /// </summary>
        public ManagedFolder GetFolder(string name)
        {
            ManagedFolder result;
            if (!_folders.TryGetValue(name, out result))
                return null;

            return result;
        }

        /// <summary>
        /// the cloud file for the container of this folder
        /// </summary>
        public ManagedFile ContainerFile
        {
            get { return _containerFile; }
        }


        /// <summary>
        /// gets the file for all deleted items declarations in this folder
        /// </summary>
        public ManagedFile DeletedItemsFile
        {
            get { return _deletedItemsFile; }
        }

        /// <summary>
        /// The file manager.
        /// </summary>
        internal CloudFileManager Manager
        {
            get { return _manager; }
        }

        /// <summary>
        /// The local path.
        /// </summary>
        public string LocalPath
        {
            get { return _GetLocalPath(); }
        }

        /// <summary>
        /// The CloudFolder, which might be null.
        /// </summary>
        public CloudFolder CloudFolder
        {
            get { return _cloudFolder; }
        }

        /// <summary>
        /// The local info.
        /// </summary>
        public DirectoryInfo LocalInfo
        {
            get { return _localInfo; }
        }

        /// <summary>
        /// Modified storage for this folder.
        /// This list will be initialized during the first read or write access.
        /// </summary>
        public FileModifiedStorage ModifiedTimes
        {
            get
            {
                _EnsureInit();
                return _modifiedTimes;
            }
        }

        /// <summary>
        /// DeleteItems for this folder.
        /// This list will be initialized during the first read or write access.
        /// </summary>
        public DeletedItems DeletedItems
        {
            get
            {
                _EnsureInit();
                return _deletedItems;
            }
        }

        /// <summary>
        /// gets if the local folder is available
        /// </summary>
        public bool IsLocalAvailable
        {
            get
            {
                try
                {
                    return _localInfo != null && Directory.Exists(_localInfo.FullName);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// gets if the cloud path is available
        /// </summary>
        public bool IsCloudAvailable
        {
            get { return _cloudFolder != null; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets all cloud files in this folder that shall be synchronized.
        /// </summary>
        public Dictionary<string, ManagedFile> GetFilesToSync()
        {
            Dictionary<string, ManagedFile> result = new Dictionary<string, ManagedFile>();

            foreach (var pair in _files)
            {
                if (_manager.Settings.ShouldFileBeSynced(pair.Value))
                {
                    result[pair.Key] = pair.Value;
                }
            }


            return result;
        }

        /// <summary>
        /// sets the root cloud id.
        /// Should be used only if uploaded the root folder returned another id and no id is valid.
        /// </summary>
        public void SetRootCloudID(string cloudID)
        {
            _cloudFolder.ID = cloudID;
        }

        /// <summary>
        /// The flag is set before the work so re-entrant calls return at once, and it is reset when
        /// an exception is thrown so the next access tries again.
        /// </summary>
        private void _EnsureInit()
        {
            if (_isInitialized)
                return;
            _isInitialized = true;

            try
            {
                _modifiedTimes = new FileModifiedStorage(this.LocalPath, _manager.LocalBasePath);

                // With tracking off, only the root folder removes the local deleted-items files.
                if (!_manager.TrackDeletedItems && _parentFolder == null)
                    _DeleteLocalDeletedItemsFiles();

                _deletedItems = new DeletedItems(this.LocalPath, _manager.LocalBasePath);

                _container = new ManagedFileContainer(this, _manager.ContainerSettings);
                _container.Init();
            }
            catch
            {
                _isInitialized = false;
                throw;
            }
        }

        /// <summary>
        /// Each constructor sets only one side (cloud or local); the other side is filled in by the
        /// next refresh of that side.
        /// </summary>
        protected ManagedFolder(CloudFileManager manager, ManagedFolder parent, string name)
            : base(parent, name)
        {
            _manager = manager;
            _folders = new Dictionary<string, ManagedFolder>();
            _files = new Dictionary<string, ManagedFile>();
        }

        public ManagedFolder(CloudFileManager manager, CloudFolder cloudFolder, ManagedFolder parent)
            : this(manager, parent, cloudFolder.Name)
        {
            _cloudFolder = cloudFolder;
        }

        /// <summary>
        /// constructor with parent info
        /// </summary>
        public ManagedFolder(CloudFileManager manager, DirectoryInfo localinfo, ManagedFolder parent)
            : this(manager, parent, localinfo.Name)
        {
            _localInfo = localinfo;
        }

        /// <summary>
        /// creates the base folder
        /// </summary>
        public static ManagedFolder CreateBase(CloudFileManager manager)
        {
            // The root gets the path ID "/"; its subfolders build their path IDs from it.
            return new ManagedFolder(manager, new DirectoryInfo(manager.LocalBasePath), null)
            {
                _pathID = "/",
            };
        }

        /// <summary>
        /// sets the cloud folder.
        /// </summary>
        internal void SetCloudFolder(CloudFolder cloudfolder)
        {
            _cloudFolder = cloudfolder;
        }

        /// <summary>
        /// sets the local folder.
        /// </summary>
        internal void SetLocalFolder(DirectoryInfo info)
        {
            _localInfo = info;
        }

        /// <summary>
        /// Refreshes this folder and all subfolders local and cloud content.
        /// </summary>
        public async Task RefreshAsync(int depth, GetListCloudActionResult prefetchedResult = null)
        {
            RefreshLocalContent(depth);
            await RefreshCloudContentAsync(depth, prefetchedResult);
        }

        /// <summary>
        /// Both the current and the legacy deleted-items file names are removed; a failure on one
        /// is logged and does not stop removal of the other.
        /// </summary>
        private void _DeleteLocalDeletedItemsFiles()
        {
            foreach (string fileName in new[] { DeletedItems.FILENAME, DeletedItems.LEGACY_FILENAME })
            {
                try
                {
                    string path = Path.Combine(this.LocalPath, fileName);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        _manager.Log("DeletedItems tracking disabled: removed local " + fileName + " in [" + this.Name + "]");
                    }
                }
                catch (Exception e)
                {
                    AppBase.AppBase.Singleton.Logging.Exception("SYNC", e, "ManagedFolder._DeleteLocalDeletedItemsFiles " + fileName, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// checks if the item with given name was deleted in cloud.
        /// </summary>
        public bool IsItemDeleted(string name)
        {
            // With tracking off nothing counts as deleted, so every item keeps syncing normally.
            if (!_manager.TrackDeletedItems)
                return false;

            _EnsureInit();

            // An item counts as deleted only when the deletion stamp is newer than its modified
            // time, so a later change brings the item back.
            return _deletedItems[name] > _modifiedTimes[name];
        }

        /// <summary>
        /// sets if the given item was deleted.
        /// </summary>
        public void SetItemDeleted(string name, bool isDeleted, bool save)
        {
            if (!_manager.TrackDeletedItems)
            {
                Diag.Check(false, "SetItemDeleted('" + name + "') while DeletedItems tracking is disabled");
                return;
            }

            _EnsureInit();

            // Deletions are stamped with network time so that stamps written on different machines
            // compare against each other. Undeleting writes DateTime.MaxValue.
            if (isDeleted)
                _deletedItems[name] = NTPServerRequest.Get();
            else
                _deletedItems[name] = DateTime.MaxValue;

            if (save)
            {
                // After saving, the deleted-items file is re-read from disk and marked as locally
                // modified, so the next sync uploads it.
                _deletedItems.Save(false);

                FileInfo info = new FileInfo(Path.Combine(LocalPath, _deletedItems.FilePath));
                _deletedItemsFile = _RefreshFile(_deletedItemsFile, info, false);

                _deletedItemsFile.SetLocalModifiedNow();
            }
        }

        /// <summary>
        /// Refreshes a managed file in this folder.
        /// </summary>
        private ManagedFile _RefreshFile(ManagedFile file, FileInfo info, bool isUserFile)
        {
            // Creates the entry when it is missing; only user files join _files and the manager.
            // Container and deleted-items entries stay private to this folder.
            if (file == null)
            {
                file = new ManagedFile(info, this);
                if (isUserFile)
                {
                    _files[file.Name] = file;
                    _manager.AddFile(file);
                }
            }
            else
            {
                file.SetLocalFile(info);
            }
            return file;
        }

        /// <summary>
        /// Refreshes a managed file in this folder.
        /// </summary>
        private ManagedFile _RefreshFile(ManagedFile file, CloudFile cloudfile, bool isUserFile)
        {
            if (file == null)
            {
                file = new ManagedFile(cloudfile, this);
                if (isUserFile)
                {
                    _files[file.Name] = file;
                    _manager.AddFile(file);
                }
            }
            else
            {
                file.SetCloudFile(cloudfile);
            }
            return file;
        }


        /// <summary>
        /// Refreshes the local content contained within this folder up to the given depth.
        /// </summary>
        /// <param name="depth">Can be set to -1 for unlimited refreshes. Zero is the current level. Positive values will refresh levels within folders lower than this depth.</param>
        public void RefreshLocalContent(int depth)
        {
            try
            {
                _RefreshLocalContentInternal(depth);
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception("SYNC", e, "ManagedFolder.RefreshLocalContent path=" + _GetLocalPath(), LogLevel.Error);
                // swallowed: a missing or unreadable local folder degrades the sync
                // but must not abort the pass
            }
        }

        private void _RefreshLocalContentInternal(int depth)
        {
            _manager.OnStateChanged("Refresh Local [" + this.Name + "]");

            _EnsureInit();

            // A folder known only from the cloud picks up its local info once the directory
            // appears on disk; until then it has no local content to list.
            if (_localInfo == null)
            {
                string path = _GetLocalPath();
                if (Directory.Exists(path))
                {
                    _localInfo = new DirectoryInfo(path);
                }
                else
                    return; // no info, no content
            }
            else if (!Directory.Exists(_localInfo.FullName))
                return; // no content

            // no other object knows about this dictionary for thread safety reasons
            Dictionary<string, ManagedFile> missingFiles = new Dictionary<string, ManagedFile>(_files);

            FileInfo[] localfiles = _localInfo.GetFiles("*");
            bool containerFileMissing = true;
            bool deletedFilesFileMissing = true;

            foreach (FileInfo newlocalfile in localfiles)
            {
                string filepathid = GetItemPathID(this.PathID, newlocalfile.Name);
                // Unmanaged files are skipped without being removed from missingFiles, so a
                // tracked file that becomes unmanaged is treated as missing locally.
                if (!_manager.IsFileManaged(filepathid))
                {
                    // file is unmanaged and shall be ignored
                    continue;
                }

                // The container and the deleted-items file are tracked apart from the user files,
                // so they never appear in _files.
                if (newlocalfile.Name == FileContainer.FILENAME)
                {
                    _containerFile = _RefreshFile(_containerFile, newlocalfile, false);
                    containerFileMissing = false;
                }
                else if (newlocalfile.Name == _deletedItems.FileName)
                {
                    _deletedItemsFile = _RefreshFile(_deletedItemsFile, newlocalfile, false);
                    deletedFilesFileMissing = false;
                }
                else
                {
                    ManagedFile newfile = GetFile(newlocalfile.Name);
                    if (newfile != null)
                    {
                        // file is contained in local and cloud
                        missingFiles.Remove(newlocalfile.Name);
                    }

                    _RefreshFile(newfile, newlocalfile, true);
                }
            }

            // check if container/deleted items files are missing
            if (_containerFile != null && containerFileMissing)
                _containerFile.SetLocalFile(null);

            if (_deletedItemsFile != null && deletedFilesFileMissing)
                _deletedItemsFile.SetLocalFile(null);

            // set missing local files
            foreach (ManagedFile missingfile in missingFiles.Values)
            {
                // A file missing on both sides is dropped; one still in the cloud keeps its entry
                // with an empty local side, so it can be downloaded or deleted later.
                if (missingfile.CloudFile == null)
                {
                    // delete files that are not in local and not in cloud because they were deleted
                    _files.Remove(missingfile.Name);
                    _manager.RemoveFile(missingfile.PathID);
                }
                else
                {
                    // mark the file as missing in local
                    missingfile.SetLocalFile(null);
                }
            }

            Dictionary<string, ManagedFolder> missingFolders = new Dictionary<string, ManagedFolder>(_folders);

            DirectoryInfo[] localsubfolders = _localInfo.GetDirectories("*");
            foreach (DirectoryInfo localSubFolder in localsubfolders)
            {
                string folderpathid = GetItemPathID(this.PathID, localSubFolder.Name);

                // check if sub folder should be managed
                // check can only be performed after the item is constructed
                if (!_manager.Settings.IsFolderManaged(folderpathid))
                    continue;

                ManagedFolder folder;
                if (_folders.ContainsKey(localSubFolder.Name))
                {
                    folder = _folders[localSubFolder.Name];
                    folder.SetLocalFolder(localSubFolder);
                    missingFolders.Remove(localSubFolder.Name);
                }
                else
                {
                    folder = new ManagedFolder(_manager, localSubFolder, this);
                    _folders[folder.Name] = folder;
                    _manager.AddFolder(folder);
                }
            }

            // mark missing folders as deleted
            foreach (ManagedFolder missingFolder in missingFolders.Values)
            {
                // The same rule applies to folders: one missing on both sides is removed, one
                // still in the cloud is only marked as missing locally.
                if (missingFolder.CloudFolder == null)
                {
                    // folder was deleted and shall be removed
                    _folders.Remove(missingFolder.Name);
                    _manager.RemoveFolder(missingFolder.PathID);
                }
                else
                {
                    // folder will be marked as deleted in local
                    missingFolder.SetLocalFolder(null);
                }
            }

            // update subfolders
            foreach (ManagedFolder folder in _folders.Values)
            {
                // depth -1 means unlimited: it is passed on unchanged. A positive depth counts
                // down to 0, where the recursion stops.
                if (depth > 0 || depth == -1)
                    folder.RefreshLocalContent(depth == -1 ? -1 : depth - 1);
            }
        }

        /// <summary>
        /// A cancelled action or a cancelled token always throws. With onlyCheckCancelled set,
        /// other access errors are ignored, so best-effort deletes and renames do not abort the
        /// pass.
        /// </summary>
        private void _CheckLastAccessResult(bool onlyCheckCancelled = false)
        {
            if (_manager.Access.LastActionCancelled)
                throw new Exception("Cancelled");

            if (_manager.CancellationToken.IsCancellationRequested)
                throw new Exception("Cancelled");

            if (onlyCheckCancelled)
                return;

            if (_manager.Access.LastActionError != null)
                throw _manager.Access.LastActionError;
        }

        public List<CloudFile> AllCloudFiles { get; protected set; }

        public async Task RefreshCloudContentAsync(int depth, GetListCloudActionResult prefetchedResult = null)
        {
            if (_cloudFolder == null)
                return; // no cloud available

            _EnsureInit();
            _manager.FixState("Refresh Cloud");

            _manager.OnStateChanged("[" + this.Name + "]");


            GetListCloudActionResult result;
            // A listing passed in by the caller replaces the GetList call at this level only;
            // subfolders always fetch their own listings.
            if (prefetchedResult != null)
            {
                result = prefetchedResult;
            }
            else
            {
                // download cloud folder items
                result = await _manager.Access.GetListAsync(_cloudFolder.ID);
                _CheckLastAccessResult();
            }

            if (result == null)
            {
                _manager.Log("ManagedFolder.RefreshCloudContentAsync: GetList returned null — cloud not available, abort refresh");
                return;
            }

            AllCloudFiles = result.Files;

            Dictionary<string, ManagedFile> missingFiles = new Dictionary<string, ManagedFile>(_files);
            bool containerFileMissing = true;
            bool deletedFilesFileMissing = true;
            CloudFile legacyDeletedItemsCloudFile = null;
            foreach (CloudFile file in result.Files)
            {
                if (file.FileName == FileContainer.FILENAME)
                {
                    _containerFile = _RefreshFile(_containerFile, file, false);
                    containerFileMissing = false;
                }
                else if (file.FileName == DeletedItems.FILENAME ||
                         file.FileName == DeletedItems.LEGACY_FILENAME)
                {
                    // With tracking off, the root folder deletes both deleted-items cloud files
                    // when writing is allowed. In subfolders they are ignored and never become
                    // user files.
                    if (!_manager.TrackDeletedItems)
                    {
                        // tracking was disabled: remove the now-unused deleted-items
                        // cloud files so stale declarations cannot resurface.
                        if (_parentFolder == null && _manager.CanWriteRemote)
                        {
                            _manager.Log("DeletedItems tracking disabled: removing cloud " + file.FileName + " in [" + this.Name + "]");
                            await _manager.Access.DeleteFileAsync(file.ID);
                            _CheckLastAccessResult(true);
                        }
                    }
                    else if (file.FileName == DeletedItems.FILENAME)
                    {
                        _deletedItemsFile = _RefreshFile(_deletedItemsFile, file, false);
                        deletedFilesFileMissing = false;
                    }
                    else
                    {
                        // the legacy cloud file gets migrated to the new name
                        // (rename, falling back to delete once the new file exists)
                        legacyDeletedItemsCloudFile = file;
                    }
                }
                else
                {
                    string filepathid = GetItemPathID(this.PathID, file.FileName);
                    if (!_manager.IsFileManaged(filepathid))
                    {
                        // file is unmanaged and shall be ignored
                        continue;
                    }

                    ManagedFile newfile = GetFile(file.FileName);
                    if (newfile != null)
                    {
                        // file is contained in local and cloud
                        missingFiles.Remove(file.FileName);
                    }

                    _RefreshFile(newfile, file, true);
                }
            }

            // In download-only mode the legacy file is left alone and no migration takes place.
            if (legacyDeletedItemsCloudFile != null && !_manager.CanWriteRemote)
            {
                _manager.Log("Cloud migration skipped (download-only) for _DeletedItems.json in [" + this.Name + "]");
            }
            else if (legacyDeletedItemsCloudFile != null)
            {
                // deletedFilesFileMissing is false here only when the new-name file appeared
                // earlier in this same listing.
                if (!deletedFilesFileMissing)
                {
                    // the new file already exists in the cloud: the legacy one is stale
                    _manager.Log("Cloud migration: removing stale _DeletedItems.json (new file already present) in [" + this.Name + "]");
                    await _manager.Access.DeleteFileAsync(legacyDeletedItemsCloudFile.ID);
                    _CheckLastAccessResult(true);
                }
                else
                {
                    _manager.Log("Cloud migration: renaming _DeletedItems.json -> _Quatetec_DeletedItems.filesync in [" + this.Name + "]");
                    FileCloudActionResult renameResult = await _manager.Access.RenameFileAsync(legacyDeletedItemsCloudFile.ID, DeletedItems.FILENAME);
                    _CheckLastAccessResult(true);
                    // The entry is switched to the renamed cloud file only when the rename
                    // succeeded; on failure the legacy file stays for the next refresh.
                    if (renameResult != null)
                    {
                        _deletedItemsFile = _RefreshFile(_deletedItemsFile, renameResult.File, false);
                        deletedFilesFileMissing = false;
                    }
                    else
                    {
                        // leave the old cloud file alone; retried on the next refresh
                        _manager.Log("Cloud migration: rename failed - " + (_manager.Access.LastActionError != null ? _manager.Access.LastActionError.Message : "unknown error") + " (retried on next refresh)");
                    }
                }
            }

            // check if container/deleted items files are missing
            if (_containerFile != null && containerFileMissing)
                _containerFile.SetCloudFile(null);

            if (_deletedItemsFile != null && deletedFilesFileMissing)
                _deletedItemsFile.SetCloudFile(null);

            // set missing cloud files
            foreach (ManagedFile missingfile in missingFiles.Values.ToList())
            {
                if (missingfile.LocalInfo == null)
                {
                    // delete files that are not in local and not in cloud because they were deleted
                    _files.Remove(missingfile.Name);
                    _manager.RemoveFile(missingfile.PathID);
                }
                else
                {
                    // mark the file as missing in cloud
                    missingfile.SetCloudFile(null);
                }
            }

            Dictionary<string, ManagedFolder> missingFolders = new Dictionary<string, ManagedFolder>(_folders);
            foreach (CloudFolder folder in result.Folders)
            {
                string folderpathid = GetItemPathID(this.PathID, folder.Name);

                // check if sub folder should be managed
                // check can only be performed after the item is constructed
                if (!_manager.Settings.IsFolderManaged(folderpathid))
                    continue;


                ManagedFolder subfolder;
                if (_folders.ContainsKey(folder.Name))
                {
                    subfolder = _folders[folder.Name];
                    subfolder.SetCloudFolder(folder);
                    missingFolders.Remove(folder.Name);
                }
                else
                {
                    subfolder = new ManagedFolder(_manager, folder, this);
                    _folders[subfolder.Name] = subfolder;
                    _manager.AddFolder(subfolder);
                }
            }

            // mark missing folders as deleted
            foreach (ManagedFolder missingFolder in missingFolders.Values)
            {
                if (missingFolder.LocalInfo == null)
                {
                    // folder was deleted and shall be removed
                    _folders.Remove(missingFolder.Name);
                    _manager.RemoveFolder(missingFolder.PathID);
                }
                else
                {
                    // folder will be marked as deleted in cloud
                    missingFolder.SetCloudFolder(null);
                }
            }

            // update subfolders
            foreach (ManagedFolder folder in _folders.Values)
            {
                // The subfolders are refreshed one after another; each awaits its own GetList
                // before the next starts.
                if (depth > 0 || depth == -1)
                    await folder.RefreshCloudContentAsync(depth == -1 ? -1 : depth - 1);
            }
        }

        /// <summary>
        /// Synchronizes this folder and its subfolders up to the given depth.
        /// </summary>
        /// <param name="depth">-1 for unlimited depth.</param>
        /// <returns>true if local items have been changed.</returns>
        public async Task<bool> SyncAsync(int depth)
        {
            // Order matters: deleted-items first, then container, downloads, deletes, container
            // upload, single uploads, deleted-items upload and subfolders. Each step relies on the
            // state left by the previous ones.
            _manager.Log("ManagedFolder.SyncAsync Start " + this.Name);
            _EnsureInit();
            await _manager.EnsureCloudBaseFolderAsync(true);

            bool haveLocalItemsBeenChanged = false;
            try
            {
                _manager.FixState("Sync");

                // create the cloud folder if missing
                if (this.CloudFolder == null)
                {
                    if (!_manager.CanWriteRemote)
                    {
                        _manager.Log("ManagedFolder.SyncAsync: no cloud folder for " + this.Name + " (download-only), skipping");
                        return false;
                    }

                    // A missing cloud folder can only be created under a parent that already has
                    // one. The root does not take this path.
                    if (_parentFolder == null || _parentFolder.CloudFolder == null)
                    {
                        _manager.Log("ManagedFolder.SyncAsync: CloudFolder is null and no parent available, skipping sync for " + this.Name);
                        return false;
                    }

                    _manager.OnStateChanged(this.Name + " Create Folder");
                    FolderCloudActionResult createResult = await _manager.Access.CreateFolderAsync(this.Name, _parentFolder.CloudFolder.ID);
                    _CheckLastAccessResult();
                    if (createResult == null || createResult.Folder == null)
                    {
                        _manager.Log("ManagedFolder.SyncAsync: CreateFolderAsync returned null for " + this.Name);
                        return false;
                    }

                    _cloudFolder = createResult.Folder;
                    _manager.AddFolder(this);
                }

                // download the deleted items declarations first
                if (_deletedItemsFile != null)
                {
                    _manager.OnStateChanged(this.Name + " Download Deleted File");
                    // The deleted-items file is downloaded before the list is loaded, so the
                    // stamps from other machines are in place before any decision about deletes.
                    if (await SyncSingleFileAsync(_deletedItemsFile, true, false))
                        haveLocalItemsBeenChanged = true;
                    _CheckLastAccessResult();
                    _deletedItems.Load();
                }

                _FixAllFileModifiedTimes();

                // container
                if (_containerFile != null)
                {
                    _FixFileModifiedTime(_containerFile);
                    // A freshly downloaded container is reopened and the local listing rescanned,
                    // so Extract works on the new archive.
                    if (_containerFile.NeedDownload)
                    {
                        _manager.OnStateChanged(this.Name + " Download Container File");
                        await SyncSingleFileAsync(_containerFile, true, false);
                        _container.Init();
                        RefreshLocalContent(0);
                    }
                    else
                    {
                        _container.FetchHeader();
                    }

                    // Extracted files change local content, so the listing at this level is
                    // refreshed again before the downloads are chosen.
                    if (_container.Extract())
                    {
                        haveLocalItemsBeenChanged = true;
                        RefreshLocalContent(0);
                    }
                }

                // download single files
                List<ManagedFile> filesToDownload = _GetFilesToDownload();
                _manager.OnStateChanged(this.Name + " Download single files", filesToDownload.Count);
                int i = 0;
                foreach (ManagedFile file in filesToDownload)
                {
                    _manager.OnStateChanged(i + 1);
                    if (await _DownloadFileValidatedAsync(file))
                    {
                        file.SetLocalFile(new FileInfo(file.LocalFilePath), file.CloudFile.Modified);
                        haveLocalItemsBeenChanged = true;
                    }
                    i++;
                }

                // delete items
                if (await _DeleteItemsAsync())
                    haveLocalItemsBeenChanged = true;

                // create and upload the container
                bool containerOnlyLocal = _containerFile != null && _containerFile.IsLocalAvailable && !_containerFile.IsCloudAvailable;
                bool containerUploadHandled = false;
                // Create() runs only when writing is allowed and the threshold is exceeded or the
                // container exists only locally; the container's time is stored under its name
                // before the upload.
                if (_manager.CanWriteRemote && (_container.IsThresholdExceeded() || containerOnlyLocal) && _container.Create())
                {
                    _manager.OnStateChanged(this.Name + " Sync container");
                    _modifiedTimes[FileContainer.FILENAME] = _container.Created;
                    _containerFile = _RefreshFile(_containerFile, new FileInfo(_container.FilePath), false);
                    bool uploaded = await _UploadFileAsync(_containerFile);
                    containerUploadHandled = true;
                    // When the upload fails, the single cloud files are kept, so the cloud does
                    // not lose content it has no container for.
                    if (!uploaded)
                    {
                        _manager.Log("ManagedFolder.SyncAsync: container upload failed for " + this.Name + " - skipping cloud cleanup to keep the single entry files");
                    }
                    else
                    {
                        // remove the single files contained in the container from the cloud
                        _manager.OnStateChanged("Cloud cleanup", _container.Items.Count);
                        int cleanupIndex = 0;
                        foreach (KeyValuePair<string, FileContainer.Item> item in _container.Items)
                        {
                            _manager.OnStateChanged(cleanupIndex + 1);
                            // Assumes every container item also has an entry in _files; the
                            // indexer throws on any other name.
                            ManagedFile file = _files[item.Key];
                            if (file.IsCloudAvailable)
                            {
                                await _manager.Access.DeleteFileAsync(file.CloudFile.ID);
                                _CheckLastAccessResult();
                                AllCloudFiles.Remove(file.CloudFile);
                                file.SetCloudFile(null);
                                cleanupIndex++;
                            }
                        }
                    }
                }

                // Pushes a container that is newer locally when no container was built and
                // uploaded in this pass.
                if (_manager.CanWriteRemote && !containerUploadHandled && _containerFile != null && _containerFile.NeedUpload)
                {
                    _manager.OnStateChanged(this.Name + " Upload Container File");
                    _manager.Log("ManagedFolder.SyncAsync: local container is " + _containerFile.SyncState.ToString() + " - pushing it for " + this.Name);
                    if (!await _UploadFileAsync(_containerFile))
                        _manager.Log("ManagedFolder.SyncAsync: catch-up container upload failed for " + this.Name + " - the cloud keeps its outdated pak, retrying next sync");
                }

                // upload single files
                List<ManagedFile> filesToUpload = _manager.CanWriteRemote ? _GetFilesToUpload() : new List<ManagedFile>();
                _manager.OnStateChanged(this.Name + " Upload files", filesToUpload.Count);
                i = 0;
                foreach (ManagedFile file in filesToUpload)
                {
                    _manager.OnStateChanged(i + 1);
                    if (_CheckFileValidForUpload(file))
                    {
                        FileCloudActionResult result;
                        if (file.CloudFile != null)
                            result = await _manager.Access.UpdateFileAsync(file.LocalFilePath, file.CloudFile.ID, file.LocalModified);
                        else
                            result = await _manager.Access.CreateFileAsync(file.LocalFilePath, file.Name, this.CloudFolder.ID, file.LocalModified);
                        _CheckLastAccessResult();
                        file.SetCloudFile(result.File);
                    }
                    i++;
                }

                // sync the deleted items declarations
                if (_deletedItemsFile != null)
                {
                    _manager.OnStateChanged(this.Name + " Sync Deleted file");
                    // The deleted-items file is synced again at the end, so the deletions made in
                    // this pass reach the cloud.
                    await SyncSingleFileAsync(_deletedItemsFile, false, false);
                    _CheckLastAccessResult();
                }

                // create missing subfolders
                foreach (ManagedFolder folder in _folders.Values)
                {
                    if (!_manager.Settings.ShouldFolderBeSynced(folder))
                        continue;

                    // A folder on both sides is left alone, a local-only folder gets a cloud
                    // folder when writing is allowed, and a cloud-only folder gets a local
                    // directory.
                    if (folder.IsLocalAvailable)
                    {
                        if (!folder.IsCloudAvailable && _manager.CanWriteRemote)
                        {
                            _manager.OnStateChanged(this.Name + " Create Subfolder " + folder.Name);
                            FolderCloudActionResult subfolderResult = await _manager.Access.CreateFolderAsync(folder.Name, this.CloudFolder.ID);
                            _CheckLastAccessResult();
                            folder.SetCloudFolder(subfolderResult.Folder);
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(folder.LocalPath);
                        haveLocalItemsBeenChanged = true;
                    }
                }

                // sync subfolders
                foreach (ManagedFolder folder in _folders.Values)
                {
                    if (depth > 0 || depth == -1)
                        haveLocalItemsBeenChanged |= await folder.SyncAsync(depth == -1 ? -1 : depth - 1);
                }
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception("SYNC", e, "ManagedFolder.SyncAsync", LogLevel.Error);
                throw;
            }
            finally
            {
                // The modified times are always saved, also when an exception is thrown, so the
                // stamps from finished downloads are kept.
                _modifiedTimes.Save(false);
            }

            return haveLocalItemsBeenChanged;
        }

        /// <summary>
        /// Without local info the path comes from the parent chain, so a folder known only from the
        /// cloud still resolves to its expected local path.
        /// </summary>
        private string _GetLocalPath()
        {
            string path;
            if (_localInfo == null)
            {
                if (_parentFolder == null)
                    path = _manager.LocalBasePath;
                else
                    path = Path.Combine(_parentFolder.LocalPath, this.Name);
            }
            else
            {
                path = _localInfo.FullName;
            }
            return CloudFileManager.FixPath(path, null);
        }

        /// <summary>
        /// sets the local modified time of a local-only file without a stored time.
        /// </summary>
        private bool _FixFileModifiedTime(ManagedFile file)
        {
            if (!file.IsLocalAvailable)
                return false;

            // Only files without a cloud copy get their write time. For files on both sides the
            // MinValue state is left alone, so the comparison with the cloud decides.
            if (file.LocalModified == DateTime.MinValue && !file.IsCloudAvailable)
            {
                file.LocalModified = file.LocalInfo.LastWriteTimeUtc;
                return true;
            }
            return false;
        }

        private void _FixAllFileModifiedTimes()
        {
            foreach (ManagedFile file in _files.Values)
                _FixFileModifiedTime(file);
        }

        private List<ManagedFile> _GetFilesToDownload()
        {
            List<ManagedFile> result = new List<ManagedFile>();
            // The loop runs over a snapshot of _files.
            foreach (ManagedFile file in _files.Values.ToList())
            {
                if (!file.IsDeleted && _manager.Settings.ShouldFileBeSynced(file) && file.NeedDownload)
                    result.Add(file);
            }
            return result;
        }

        private List<ManagedFile> _GetFilesToUpload()
        {
            List<ManagedFile> result = new List<ManagedFile>();
            foreach (ManagedFile file in _files.Values)
            {
                if (!file.IsDeleted && _container.IsNewerThanOrNotInContainer(file.LocalFilePath) && _manager.Settings.ShouldFileBeSynced(file) && file.NeedUpload)
                    result.Add(file);
            }
            return result;
        }

        /// <summary>
        /// deletes all items marked as deleted in local and cloud.
        /// </summary>
        /// <returns>true if any item was deleted.</returns>
        private async Task<bool> _DeleteItemsAsync()
        {
            // Deletions are collected first and applied afterwards, because removing entries while
            // enumerating the dictionaries would throw.
            List<ManagedItem> toDelete = new List<ManagedItem>();
            foreach (ManagedFolder folder in _folders.Values)
            {
                if (folder.IsDeleted)
                    toDelete.Add(folder);
            }

            foreach (ManagedFile file in _files.Values)
            {
                if (file.IsDeleted)
                    toDelete.Add(file);
            }

            _manager.OnStateChanged(this.Name + " Delete items", toDelete.Count);
            int i = 0;
            foreach (ManagedItem item in toDelete)
            {
                _manager.OnStateChanged(i + 1);
                // A failure is logged per item, and the remaining deletes go on; a cancellation
                // aborts the pass.
                try
                {
                    ManagedFolder folder = item as ManagedFolder;
                    if (folder != null)
                    {
                        if (Directory.Exists(folder.LocalPath))
                            Directory.Delete(folder.LocalPath, true);
                        folder.SetLocalFolder(null);

                        if (folder.IsCloudAvailable && _manager.CanWriteRemote)
                        {
                            await _manager.Access.DeleteFolderAsync(folder.CloudFolder.ID);
                            // Errors from the cloud folder delete are checked only when no
                            // container item has the same name; otherwise only cancellation is
                            // checked.
                            if (_container.Items == null || !_container.Items.ContainsKey(item.Name))
                                _CheckLastAccessResult(true);
                        }

                        _folders.Remove(folder.Name);
                        _manager.RemoveFolder(folder.PathID);
                    }
                    else
                    {
                        ManagedFile file = (ManagedFile)item;
                        if (File.Exists(file.LocalFilePath))
                        {
                            IFileVersionSink versionSink = _manager.Settings.FileVersionSink;
                            if (versionSink != null)
                                versionSink.OnManagedFileDeleting(file.Name, file.LocalFilePath);
                            File.Delete(file.LocalFilePath);
                        }
                        // The stored local time is reset to MinValue together with the local file.
                        file.SetLocalFile(null, DateTime.MinValue);

                        if (file.IsCloudAvailable && _manager.CanWriteRemote)
                        {
                            await _manager.Access.DeleteFileAsync(file.CloudFile.ID);
                            _CheckLastAccessResult(true);
                        }

                        _files.Remove(file.Name);
                        _manager.RemoveFile(file.PathID);
                    }
                }
                catch (Exception e)
                {
                    _CheckLastAccessResult(true);
                    AppBase.AppBase.Singleton.Logging.Exception("SYNC", e, "ManagedFolder.Deletefiles", LogLevel.Error);
                }
                i++;
            }

            _manager.Log("ManagedFolder.SyncAsync Done");
            return toDelete.Count > 0;
        }

        #endregion
    }
}
