using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quatetec.AppBase;
using Quatetec.Util;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Per-file operations on a ManagedFolder: sync one file (download/upload),
    /// single-folder delete, and adoption of a manually added local file.
    /// </summary>
    public partial class ManagedFolder
    {
        /// <summary>
        /// Synchronizes a single file between cloud and local.
        ///
        /// onlyDownload:     operate only on downloads. The update from cloud to local file.
        /// saveModifiedTimes: shall the modified times be saved to the modified times file after this update.
        /// </summary>
        /// <param name="file">the file object to update</param>
        public async Task<bool> SyncSingleFileAsync(ManagedFile file, bool onlyDownload = false, bool saveModifiedTimes = false)
        {
            // Lazily loads the modified-time store, deleted-items list and container; every later
            // step here reads _modifiedTimes.
            _EnsureInit();

            // A local-only file with no stored time takes its write time first, so NeedDownload
            // and NeedUpload below see a real timestamp instead of DateTime.MinValue.
            _FixFileModifiedTime(file);

            if (file.NeedDownload)
            {
                if (!await _DownloadFileValidatedAsync(file))
                {
                    // no safe copy - leave the modified time alone so the next
                    // sync retries instead of pushing a local copy over cloud
                    return false;
                }

                // Stamps the cloud modified time on the new local copy, so the next pass sees the
                // two as in sync and does not upload the freshly downloaded file.
                file.SetLocalFile(new FileInfo(file.LocalFilePath), file.CloudFile.Modified);

                if (saveModifiedTimes)
                    _modifiedTimes.Save(false);

                return true;
            }
            else
            {
                // An upload always returns false: the result only reports whether local content
                // changed, and an upload leaves local files alone.
                if (file.NeedUpload && !onlyDownload && _manager.CanWriteRemote)
                {
                    // The times are saved before the upload, so a failing or cancelled upload
                    // still leaves the stored times on disk.
                    if (saveModifiedTimes)
                        _modifiedTimes.Save(false);

                    await _UploadFileAsync(file);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the settings content check on the local copy; a rejected file is logged, raises the
        /// "local_file_invalid" warning and is left out of this upload.
        /// </summary>
        private bool _CheckFileValidForUpload(ManagedFile file)
        {
            string error = _manager.Settings.ValidateFileContent(file.Name, file.LocalFilePath);
            if (error != null)
            {
                _manager.Log("ManagedFolder: upload of " + file.Name + " skipped: " + error);
                _manager.SetWarning(CloudFileManager.WARNING_LOCAL_FILE_INVALID);
                return false;
            }
            return true;
        }

        internal const string DOWNLOAD_TEMP_EXTENSION = ".downloading";

        /// <summary>
        /// Downloads into a sibling ".downloading" file and replaces the real file only once the
        /// content passes validation, so a broken or rejected download never overwrites a good
        /// local copy.
        /// </summary>
        private async Task<bool> _DownloadFileValidatedAsync(ManagedFile file)
        {
            string tempPath = file.LocalFilePath + DOWNLOAD_TEMP_EXTENSION;
            try
            {
                DownloadFileCloudActionResult downloaded = await _manager.Access.DownloadFileAsync(file.CloudFile.ID, tempPath);
                // Only cancellation throws here; other access errors show up as a null result and
                // are handled below as a plain failure.
                _CheckLastAccessResult(false);

                if (downloaded == null)
                {
                    // The download did not deliver a result. Caller stamps the
                    // local modified time only on success - keep that in mind
                    // when changing this branch.
                    _manager.Log("ManagedFolder: no download result for " + file.Name + " - not stamping local modified time");
                    return false;
                }

                // The check runs on the temp file, before the live file is touched; on rejection
                // the old local file stays and the finally block discards the temp.
                string error = _manager.Settings.ValidateFileContent(file.Name, tempPath);
                if (error != null)
                {
                    AppBase.AppBase.Singleton.Logging.Warn("SYNC", "ManagedFolder: downloaded copy of " + file.Name + " rejected: " + error);
                    _manager.SetWarning(CloudFileManager.WARNING_LOCAL_FILE_INVALID);
                    return false;
                }

                // The version sink sees the old file before it is replaced and the new one after,
                // so it can keep the previous version.
                IFileVersionSink versionSink = _manager.Settings.FileVersionSink;
                if (versionSink != null)
                    versionSink.OnManagedFileReplacing(file.Name, file.LocalFilePath);

                // File.Move fails when the target exists, so the old file is deleted first;
                // between the two calls no file sits at the local path.
                File.Delete(file.LocalFilePath);
                File.Move(tempPath, file.LocalFilePath);

                if (versionSink != null)
                    versionSink.OnManagedFileReplaced(file.Name, file.LocalFilePath);
                return true;
            }
            finally
            {
                // Cleanup failures are only logged, so they cannot hide the download result or an
                // exception thrown inside the try.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (Exception e) { _manager.Log("ManagedFolder: could not remove temp download " + tempPath + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Returns true only when the cloud handed back a file record; false leaves the cloud
        /// reference unchanged, so the next sync tries again.
        /// </summary>
        private async Task<bool> _UploadFileAsync(ManagedFile file)
        {
            if (!_manager.CanWriteRemote)
                return false;

            if (!_CheckFileValidForUpload(file))
                return false;

            // The stored modified time is sent as the cloud time, so after the upload both sides
            // carry the same stamp.
            DateTime modified = _modifiedTimes[file.Name];

            FileCloudActionResult result;
            // With a cloud file present the existing entry is updated; otherwise a new file is
            // created in this folder's cloud folder.
            if (file.CloudFile != null)
                result = await _manager.Access.UpdateFileAsync(file.LocalFilePath, file.CloudFile.ID, modified);
            else
                result = await _manager.Access.CreateFileAsync(file.LocalFilePath, file.Name, this.CloudFolder.ID, modified);
            _CheckLastAccessResult();

            // The backend may return no File (timeout, throttling, partial
            // error body). Mirror the download-side guard and bail without touching
            // SetCloudFile so the next sync retries cleanly.
            if (result == null || result.File == null)
            {
                _manager.Log("ManagedFolder._UploadFileAsync: no cloud file returned for " + file.Name);
                return false;
            }

            file.SetCloudFile(result.File);

            return true;
        }

        /// <summary>
        /// deletes single subfolder in both local and cloud
        /// </summary>
        public async Task<bool> DeleteSubFolderDirectAsync(ManagedFolder folder)
        {
            if (folder == null || !_manager.CanWriteRemote)
                return false;

            if (folder.IsCloudAvailable)
            {
                CloudActionResult deleteresult = await _manager.Access.DeleteFolderAsync(folder.CloudFolder.ID);
                if (deleteresult == null)
                {
                    _manager.Log("DeleteSubFolderDirect: cloud delete failed for '" + folder.Name + "': " + (_manager.Access.LastActionError != null ? _manager.Access.LastActionError.Message : "<not authorized>"));
                    return false;
                }
            }

            try
            {
                if (Directory.Exists(folder.LocalPath))
                    Directory.Delete(folder.LocalPath, true);
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception("SYNC", e, "ManagedFolder.DeleteSubFolderDirect local delete '" + folder.LocalPath + "'", LogLevel.Error);
                return false;
            }

            // The bookkeeping is dropped only after both deletes succeed; an early return leaves
            // the folder registered so it can be retried.
            _manager.RemoveFolder(folder.PathID);
            folder.SetCloudFolder(null);
            folder.SetLocalFolder(null);
            _folders.Remove(folder.Name);

            return true;
        }

        /// <summary>
        /// Adds a new local file and adds it to the managed files.
        /// </summary>
        /// <param name="fileName">the local file.</param>
        public ManagedFile AddNewLocalFile(string fileName)
        {
            FileInfo info = new FileInfo(Path.Combine(LocalPath, fileName));
            if (!info.Exists)
                throw new Exception("Invalid filepath for new local file " + info.FullName);

            ManagedFile file = new ManagedFile(info, this);
            Files[fileName] = file;

            return file;
        }
    }
}
