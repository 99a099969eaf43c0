using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Local cache that persists cloud folder IDs between sessions.
    /// File: _Quatetec_CloudCache.filesync in local base folder.
    /// </summary>
    public class CloudFolderCache
    {
        public const string FILENAME = "_Quatetec_CloudCache.filesync";
        public const string LEGACY_FILENAME = "_cloudcache.json";
        // Rename the legacy cache file to the current internal filesync name, once.
        private static void _MigrateLegacyCacheFile(string localFolderPath)
        {
            try
            {
                var legacy = Path.Combine(localFolderPath, LEGACY_FILENAME);
                if (!File.Exists(legacy)) return;
                var filPath = Path.Combine(localFolderPath, FILENAME);
                if (File.Exists(filPath))
                    File.Delete(legacy);
                else
                    File.Move(legacy, filPath);
            }
            catch { }
        }

        private class CacheEntry
        {
            public string ServiceName { get; set; }
            public string CloudPath { get; set; }
            public string FolderID { get; set; }
            public string ParentID { get; set; }
            public string FolderName { get; set; }
        }

        /// <summary>
        /// Returns null on a missing file, unreadable JSON, or a different service or path, so the
        /// caller falls back to a full resolve.
        /// </summary>
        public static CloudFolder TryLoadCache(string localFolderPath, string serviceName, string cloudPath)
        {
            try
            {
                _MigrateLegacyCacheFile(localFolderPath);
                string cachePath = Path.Combine(localFolderPath, FILENAME);
                if (!File.Exists(cachePath)) return null;

                var entry = JsonConvert.DeserializeObject<CacheEntry>(File.ReadAllText(cachePath));
                if (entry == null) return null;

                // Verify it's for the same service and path
                if (entry.ServiceName != serviceName || entry.CloudPath != cloudPath)
                    return null;

                // Return a CloudFolder with the cached ID; lastModified will be stale but not relevant
                // caller should still call GetListAsync to verify
                return new CloudFolder(entry.FolderName, DateTime.MinValue, entry.FolderID, entry.ParentID);
            }
            catch
            {
                return null;
            }
        }

        public static void SaveCache(string localFolderPath, string serviceName, string cloudPath, CloudFolder folder)
        {
            try
            {
                var entry = new CacheEntry
                {
                    ServiceName = serviceName,
                    CloudPath = cloudPath,
                    FolderID = folder.ID,
                    ParentID = folder.ParentID,
                    FolderName = folder.Name
                };
                var json = JsonConvert.SerializeObject(entry, Formatting.Indented);
                // The whole cache is rewritten with only one entry; saving a different path
                // replaces the earlier one.
                File.WriteAllText(Path.Combine(localFolderPath, FILENAME), json);
                // Purge the legacy cache file
                string filepathLegacy = Path.Combine(localFolderPath, LEGACY_FILENAME);
                if (File.Exists(filepathLegacy))
                    File.Delete(filepathLegacy);
            }
            catch { /* cache write failure is non-fatal */ }
        }

        public static void DeleteCache(string localFolderPath)
        {
            try
            {
                string cachePath = Path.Combine(localFolderPath, FILENAME);
                if (File.Exists(cachePath))
                    File.Delete(cachePath);
                // Also purge the legacy cache file
                string cachePathLegacy = Path.Combine(localFolderPath, LEGACY_FILENAME);
                if (File.Exists(cachePathLegacy))
                    File.Delete(cachePathLegacy);
            }
            catch { }
        }

        /// <summary>
        /// Persist cached IDs for a set of subfolders in their respective local directories.
        /// Subfolders missing locally are skipped.
        /// </summary>
        public static void SaveSubfolderCaches(string localBasePath, string serviceName,
            string cloudBasePath, List<CloudFolder> subfolders)
        {
            if (subfolders == null) return;
            foreach (var sub in subfolders)
            {
                string localChildPath = Path.Combine(localBasePath, sub.Name);
                if (!Directory.Exists(localChildPath)) continue;
                string cloudChildPath = cloudBasePath + "/" + sub.Name;
                SaveCache(localChildPath, serviceName, cloudChildPath, sub);
            }
        }
    }
}
