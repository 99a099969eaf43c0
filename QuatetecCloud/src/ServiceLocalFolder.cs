/*
 * Exposes a directory on the local disk through the async cloud-service interface, where item IDs
 * are '/'-separated paths relative to the root. Each public operation runs synchronously inside
 * _Run, which hands back an already completed task. When the work throws, _Run stores the
 * exception and returns a null result, so callers must check LastAsyncError. IDs pass through
 * _Child, which checks single names, and _FullPath, which resolves them and confines them to the
 * root. Writes go through a ".downloading" staging file that listings hide, and listed file times
 * can optionally come from a FileModifiedStorage tracking file.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quatetec.Util;

namespace Quatetec.Cloud {
    public class ServiceLocalFolder : ICloudServiceAsync {
        public const string SERVICENAME = "localfolder";

        /// <summary>
        /// Absolute root path, with trailing separators removed except at a drive or file system
        /// root; every ID resolves beneath it.
        /// </summary>
        private readonly string _root;
        private readonly bool _readOnly;
        /// <summary>
        /// When true, GetListAsync prefers times from a tracking file in the listed folder over
        /// file system times.
        /// </summary>
        private readonly bool _honourTrackedTimes;

        /// <summary>
        /// Holds the error of the most recent operation only; _Run clears it at the start of each
        /// call.
        /// </summary>
        private Exception _lastAsyncException;

        public ServiceLocalFolder(string rootPath, bool readOnly = false, bool honourTrackedTimes = false) {
            if (string.IsNullOrEmpty(rootPath)) {
                throw new ArgumentNullException(nameof(rootPath));
            }
            // Trailing separators are cut so the containment check in _FullPath can append exactly
            // one; a drive or file system root such as "C:\" or "/" keeps its separator.
            _root = Path.GetFullPath(rootPath);
            // Example: "C:\data\" has root "C:\" of length 3 and full length 8, so it is trimmed
            // to "C:\data"; "C:\" alone has equal lengths and is kept.
            _root = _root.Length > Path.GetPathRoot(_root).Length ? _root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : _root;
            _readOnly = readOnly;
            _honourTrackedTimes = honourTrackedTimes;
        }

        public string RootPath => _root;
        public bool IsReadOnly => _readOnly;

        /// <summary>
        /// Checked on every access, so a root removed or mounted later is reflected immediately.
        /// </summary>
        public Quatetec.Util.OnlineState Availability =>
            Directory.Exists(_root) ? OnlineState.Ready : OnlineState.NotFound;

        public string Name => SERVICENAME;
        public string DisplayName => _root;
        /// <summary>
        /// Authorization here means only that the root directory exists; there are no credentials.
        /// </summary>
        public bool IsAuthorized => Directory.Exists(_root);
        public Exception LastAsyncError => _lastAsyncException;

        public string AccountName => "";

        public string RootFolderAlias => "";

        public bool HasDedicatedAppFolder => true;

        /// <summary>
        /// Gives a file URI for the resolved path; an ID that escapes the root throws here
        /// directly, since this call is not wrapped by _Run.
        /// </summary>
        public string GetWebFolderURL(string sFolderID) {
            return new Uri(_FullPath(sFolderID)).AbsoluteUri;
        }

        public System.Threading.Tasks.Task<GetListCloudActionResult> GetListAsync(string folderID, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                // A null folder ID means the root, because _FullPath maps "" to _root.
                var id = folderID ?? "";
                var dir = _FullPath(id);
                if (!Directory.Exists(dir)) {
                    throw new CloudItemNotFoundException(id, "Folder not found: " + dir, null);
                }
                FileModifiedStorage tracked = null;
                var trackedFile = Path.Combine(dir, FileModifiedStorage.FILENAME);
                // The tracking store is created only when the option is on and its file exists in
                // this very folder.
                if (_honourTrackedTimes && File.Exists(trackedFile)) {
                    tracked = new FileModifiedStorage(dir, dir);
                }
                var result = new GetListCloudActionResult();
                foreach (var filePath in Directory.GetFiles(dir)) {
                    var name = Path.GetFileName(filePath);
                    if (_IsLocalOnly(name)) {
                        continue; // hide local-only bookkeeping files
                    }
                    var fi = new FileInfo(filePath);
                    // A tracked value of DateTime.MinValue, and every entry when there is no
                    // store, falls back to the file system's UTC write time.
                    var modified = tracked != null ? tracked[name] : DateTime.MinValue;
                    if (modified == DateTime.MinValue) {
                        modified = fi.LastWriteTimeUtc;
                    }
                    result.Files.Add(new CloudFile {
                        FileName = name,
                        FileSize = fi.Length,
                        Modified = modified,
                        ID = _Child(id, name),
                        ParentID = id,
                    });
                }
                // Folders are not filtered by _IsLocalOnly, and they always report file system
                // times.
                foreach (var dirPath in Directory.GetDirectories(dir)) {
                    var name = Path.GetFileName(dirPath);
                    result.Folders.Add(new CloudFolder(name, Directory.GetLastWriteTimeUtc(dirPath), _Child(id, name), id));
                }
                return result;
            });
        }

        public System.Threading.Tasks.Task<FileCloudActionResult> CreateFileAsync(string sLocalFilePath, string sName, string sParentID, DateTime tModified, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                _CheckWritable();
                // _Child rejects separators, "." and "..", so the new item sits directly in its
                // parent; a null or empty parent puts it in the root.
                var id = _Child(sParentID ?? "", sName);
                _WriteFile(sLocalFilePath, _FullPath(id), tModified);
                return new FileCloudActionResult(_FileItem(id));
            });
        }

        public System.Threading.Tasks.Task<FileCloudActionResult> UpdateFileAsync(string sLocalFilePath, string sID, DateTime tModified, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                _CheckWritable();
                // The ID is not checked by _Child, but _FullPath still keeps the target inside the
                // root.
                _WriteFile(sLocalFilePath, _FullPath(sID), tModified);
                return new FileCloudActionResult(_FileItem(sID));
            });
        }

        public System.Threading.Tasks.Task<DownloadFileCloudActionResult> DownloadFileAsync(string sID, string sLocalFilePath, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                var source = _FullPath(sID);
                if (!File.Exists(source)) {
                    throw new CloudItemNotFoundException(sID, "File not found: " + source, null);
                }
                // An existing local file at the destination is overwritten.
                File.Copy(source, sLocalFilePath, true);
                return new DownloadFileCloudActionResult(sID);
            });
        }

        public System.Threading.Tasks.Task<CloudActionResult> DeleteFileAsync(string sID, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                _CheckWritable();
                var path = _FullPath(sID);
                // Deleting a missing file still returns a successful result.
                if (File.Exists(path)) {
                    File.Delete(path);
                }
                return new CloudActionResult();
            });
        }

        public System.Threading.Tasks.Task<FileCloudActionResult> MoveFileAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                _CheckWritable();
                // A null name or parent keeps the current one: "a/b.txt" with name "c.txt" and a
                // null parent becomes "a/c.txt". File.Move throws if the target exists, and that
                // error is reported through LastAsyncError.
                var newId = _Child(sNewParentID ?? _Parent(sID), sNewName ?? _Leaf(sID));
                File.Move(_FullPath(sID), _FullPath(newId));
                return new FileCloudActionResult(_FileItem(newId));
            });
        }

        public System.Threading.Tasks.Task<FolderCloudActionResult> CreateFolderAsync(string sFolderName, string sParentID, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                _CheckWritable();
                var id = _Child(sParentID ?? "", sFolderName);
                var dir = _FullPath(id);
                // CreateDirectory does not fail when the folder already exists, so creating it
                // again returns the existing folder.
                Directory.CreateDirectory(dir);
                return new FolderCloudActionResult(new CloudFolder(sFolderName, Directory.GetLastWriteTimeUtc(dir), id, sParentID ?? ""));
            });
        }

        public System.Threading.Tasks.Task<FolderCloudActionResult> MoveFolderAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                _CheckWritable();
                // Same name and parent defaulting as MoveFileAsync, applied to whole directories.
                var newId = _Child(sNewParentID ?? _Parent(sID), sNewName ?? _Leaf(sID));
                Directory.Move(_FullPath(sID), _FullPath(newId));
                var dir = _FullPath(newId);
                return new FolderCloudActionResult(new CloudFolder(_Leaf(newId), Directory.GetLastWriteTimeUtc(dir), newId, _Parent(newId)));
            });
        }

        public System.Threading.Tasks.Task<CloudActionResult> DeleteFolderAsync(string sID, CancellationToken cancellationToken) {
            return _Run(cancellationToken, () => {
                _CheckWritable();
                var path = _FullPath(sID);
                // A file found at the ID is deleted too; a directory is removed with all of its
                // contents.
                if (File.Exists(path)) {
                    File.Delete(path);
                } else if (Directory.Exists(path)) {
                    Directory.Delete(path, true);
                }
                return new CloudActionResult();
            });
        }

        /// <summary>
        /// The work runs on the caller's thread, and the token is checked once before it starts.
        /// Cancellation therefore yields a null result with an OperationCanceledException in
        /// LastAsyncError; the class constraint lets default(T) be that null.
        /// </summary>
        private System.Threading.Tasks.Task<T> _Run<T>(CancellationToken ct, Func<T> fn) where T : class {
            _lastAsyncException = null;
            try {
                ct.ThrowIfCancellationRequested();
                return System.Threading.Tasks.Task.FromResult(fn());
            } catch (Exception e) {
                _lastAsyncException = e;
                return System.Threading.Tasks.Task.FromResult<T>(default(T));
            }
        }

        private void _CheckWritable() {
            if (_readOnly) {
                throw new InvalidOperationException("ServiceLocalFolder is read-only: " + _root);
            }
        }

        /// <summary>
        /// Matches bookkeeping names case-insensitively, plus any leftover staging file from
        /// _WriteFile.
        /// </summary>
        private static bool _IsLocalOnly(string name) {
            return string.Equals(name, FileModifiedStorage.FILENAME, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, FileModifiedStorage.LEGACY_FILENAME, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, CloudFolderCache.FILENAME, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, CloudFolderCache.LEGACY_FILENAME, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".downloading", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies into a staging file beside the target, so the final step is a rename or replace
        /// within one directory. The replace keeps no backup. SpecifyKind relabels the time as UTC
        /// without converting it, so the given value is written as UTC unchanged.
        /// </summary>
        private static void _WriteFile(string sourcePath, string targetPath, DateTime modifiedUtc) {
            var staging = targetPath + ".downloading";
            File.Copy(sourcePath, staging, true);
            if (File.Exists(targetPath)) {
                File.Replace(staging, targetPath, null);
            } else {
                File.Move(staging, targetPath);
            }
            File.SetLastWriteTimeUtc(targetPath, DateTime.SpecifyKind(modifiedUtc, DateTimeKind.Utc));
        }

        /// <summary>
        /// Reads name, size and time back from disk after a write, so the result shows what the
        /// file system actually stored.
        /// </summary>
        private CloudFile _FileItem(string id) {
            var fi = new FileInfo(_FullPath(id));
            return new CloudFile {
                FileName = fi.Name,
                FileSize = fi.Length,
                Modified = fi.LastWriteTimeUtc,
                ID = id,
                ParentID = _Parent(id),
            };
        }

        private string _FullPath(string id) {
            if (string.IsNullOrEmpty(id)) {
                return _root;
            }
            // GetFullPath collapses ".." segments, so "a/../../x" resolves above the root and is
            // rejected by the check below.
            var p = Path.GetFullPath(Path.Combine(_root, id.Replace('/', Path.DirectorySeparatorChar)));
            // Comparing with root plus separator stops a sibling such as "C:\data2" from passing
            // for root "C:\data"; a root that ends in its separator gets none added.
            if (!p.StartsWith(_root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal) && p != _root) {
                throw new ArgumentException("ID outside the root folder: " + id);
            }
            return p;
        }

        /// <summary>
        /// Builds a child ID from one path segment; "" and "x" give "x", while "a" and "x" give
        /// "a/x".
        /// </summary>
        private static string _Child(string parentId, string name) {
            if (string.IsNullOrEmpty(name) || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name == "." || name == "..") {
                throw new ArgumentException("Invalid item name: " + name);
            }
            return string.IsNullOrEmpty(parentId) ? name : parentId + "/" + name;
        }

        /// <summary>
        /// "a/b/c" gives "a/b"; "c" gives "", the root.
        /// </summary>
        private static string _Parent(string id) {
            var i = id.LastIndexOf('/');
            return i >= 0 ? id.Substring(0, i) : "";
        }

        /// <summary>
        /// "a/b/c" gives "c"; an ID without '/' is returned whole.
        /// </summary>
        private static string _Leaf(string id) {
            var i = id.LastIndexOf('/');
            return i >= 0 ? id.Substring(i + 1) : id;
        }
    }
}
