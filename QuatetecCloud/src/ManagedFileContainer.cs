/*
 * Adapts the generic FileContainer to a ManagedFolder, packing the folder's small local files and
 * extracting only what the folder still manages. The constructor passes the folder's local path
 * and ModifiedTimes to the base class. IsNewerThanOrNotInContainer compares those times with the
 * entries already in _items. On the packing side, GetFiles picks eligible files and
 * IsThresholdExceeded counts how many of them changed. On the extraction side, the base class
 * calls the overrides to skip items, validate content and notify the folder's FileVersionSink
 * before and after a file is replaced.
 */
using Quatetec.AppBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quatetec.Cloud {
    public class ManagedFileContainer : FileContainer {
        private ManagedFolder _folder;
        private ICloudFileManagerContainerSettings _settings;
        /// <summary>
        /// Files whose LocalFileSize is above 256 * 1024 = 262144 are never packed.
        /// </summary>
        private long _maxSizeConstraint = 256 * 1024;

        public ManagedFileContainer(ManagedFolder folder, ICloudFileManagerContainerSettings settings) : base(folder.LocalPath, folder.LocalPath, folder.ModifiedTimes) {
            _folder = folder;
            _settings = settings;
        }

        public int CreationThreshold => _settings.CreationThreshold;

        /// <summary>
        /// A file counts as newer when its local modified time is later than the container entry's
        /// time by any positive amount. For example, local 10:00:05 against container 10:00:04
        /// gives 1 second, so it is newer.
        /// </summary>
        public bool IsNewerThanOrNotInContainer(string filepath) {
            var filename = Path.GetFileName(filepath);
            if (_items == null) {
                return true;
            }

            if (!_items.ContainsKey(filename)) {
                return true;
            }

            var diff = _modifiedTimes[filename] - _items[filename].Modified;
            return diff.TotalSeconds > 0; // for now treat every sec diff as newer
        }

        /// <summary>
        /// Returns true if a container is allowed to be created.
        /// </summary>
        public bool IsThresholdExceeded() {
            // A threshold of -1 turns container creation off.
            if (_settings.CreationThreshold == -1) {
                return false;
            }

            // GetFiles already returns null when fewer than CreationThreshold files qualify, so
            // here null means too few candidates.
            var files = GetFiles(false);
            if (files == null) {
                return false;
            }

            // With no existing entries, every qualifying file counts as changed.
            if (_items == null || _items.Count == 0) {
                return files.Count >= _settings.CreationThreshold;
            }

            var count = 0;
            foreach (var filepath in files) {
                if (IsNewerThanOrNotInContainer(filepath)) {
                    count++;
                }
            }

            AppBase.AppBase.Singleton.Logging.Log("SYNC", "Container: IsThresholdExceeded modified: " + count);
            return count >= _settings.CreationThreshold;
        }

        /// <summary>
        /// A non-null message means the extracted file is invalid. It raises the manager's warning
        /// and returns the message to the base class.
        /// </summary>
        protected override string ValidateExtractedContent(string fileName, string filePath) {
            var invalidMessage = _folder.Manager.Settings.ValidateFileContent(fileName, filePath);
            
            // Set file state.
            if (invalidMessage != null) {
                _folder.Manager.SetWarning(CloudFileManager.WARNING_LOCAL_FILE_INVALID);
            }
            return invalidMessage;
        }
        /// <summary>
        /// The version sink is optional, and when it is null no notification is sent.
        /// </summary>
        protected override void OnExtractedFileReplacing(string fileName, string filePath) {
            var sink = _folder.Manager.Settings.FileVersionSink;
            sink?.OnManagedFileReplacing(fileName, filePath);
        }

        protected override void OnExtractedFileReplaced(string fileName, string filePath) {
            var sink = _folder.Manager.Settings.FileVersionSink;
            sink?.OnManagedFileReplaced(fileName, filePath);
        }

        /// <summary>
        /// Items are skipped when the manager no longer manages their path or the folder marks them
        /// deleted. Files with no local record, or with no local copy, are always extracted.
        /// </summary>
        protected override bool SkipExtract(FileContainer.Item item) {
            if (!_folder.Manager.IsFileManaged(ManagedItem.GetItemPathID(_folder.PathID, item.FileName))) {
                return true;
            }

            if (_folder.IsItemDeleted(item.FileName)) {
                return true;
            }

            var file = _folder.GetFile(item.FileName);
            if (file == null) {
                return false;
            }

            // Extract if the file is not available locally.
            if (!file.IsLocalAvailable) {
                return false;
            }

            // Overwrite only if the version in the container is newer than the local file.
            return !(file.LocalModified < item.Modified);
        }

        /// <summary>
        /// Retrieves all files, that shall be packed, from the owner folder.
        /// Returns null if the threshold is not met.
        /// </summary>
        protected override List<string> GetFiles(bool validateContent) {
            var result = new List<string>();
            var files = _folder.GetFilesToSync();
            foreach (var file in files.Values) {
                // Leaves out the container's own FILENAME and any files the settings exclude.
                if (file.Name == FILENAME || !_settings.IsFileIncluded(file)) {
                    continue;
                }

                if (file.LocalFileSize > _maxSizeConstraint) {
                    continue;
                }

                if (validateContent) {
                    var invalidMsg = _folder.Manager.Settings.ValidateFileContent(file.Name, file.LocalFilePath);
                    if (invalidMsg != null) {
                        AppBase.AppBase.Singleton.Logging.Log("SYNC", "Container: not packing " + file.Name + ": " + invalidMsg);
                        _folder.Manager.SetWarning(CloudFileManager.WARNING_LOCAL_FILE_INVALID);
                        continue;
                    }
                }

                result.Add(file.LocalFilePath);
            }

            // For example, with a threshold of 3 and 2 qualifying files this returns null. With a
            // threshold of -1 the list is always returned.
            if (result.Count < _settings.CreationThreshold) {
                return null;
            }

            return result;
        }
    }
}
