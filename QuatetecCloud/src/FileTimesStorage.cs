/*
 * Base for stores of per-file times kept as a JSON array in FileName under _path, with one object
 * per file holding its name, time and previous time. The constructor loads at once, first moving a
 * legacy file into place. Subclasses supply the indexer and may react in _OnLoaded. Changes only
 * mark the store dirty; Save writes it when dirty or forced. When the store is path aware, Save
 * first drops entries whose local file is gone.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quatetec.AppBase;
using Quatetec.Util;
using System;
using System.Collections.Generic;
using System.IO;

namespace Quatetec.Cloud
{
    public abstract class FileTimesStorage : IFileTimesStorage
    {
        private const string LOGTAG = "FileTimesStorage";

        /// <summary>
        /// Entries are keyed by GetKey of the file name, which returns the name unchanged.
        /// </summary>
        protected Dictionary<string, FileTimesInfo> _times;
        /// <summary>
        /// Set by changes and cleared only after a successful write, so a failed Save is attempted
        /// again on the next call.
        /// </summary>
        protected bool m_fDirty;

        protected string _path;
        private string _basePath;
        public abstract string FileName { get;}
        public string FilePath { get { return Path.Combine(_path, FileName); } }
        public virtual string LegacyFileName { get { return null; } }
        /// <summary>
        /// When true, together with path awareness, entries for files missing under _path are
        /// dropped on Save.
        /// </summary>
        protected bool _beInfoFilePathAware = false;
        protected bool _skipMissingFilesOnSave = true;

        public abstract DateTime this[string sFileName] { get; set; }
        /// <summary>
        /// Shared by all stores, so only the first failed time stamp in the process is logged.
        /// </summary>
        private static bool s_setFileTimeFailureLogged = false;

        public static string GetKey(string sFileName)
        {
            return sFileName;
        }

        protected void _TrySetFileLastWriteTime(string sFilePath, DateTime dtUtc) {
            try {
                File.SetLastWriteTimeUtc(sFilePath, dtUtc);
            }
            catch (Exception ex) {
                // android: access may be denied on external storage
                if (!s_setFileTimeFailureLogged) {
                    s_setFileTimeFailureLogged = true;
                    AppBase.AppBase.Singleton.Logging.Warn("SYNC", "FileTimesStorage: SetLastWriteTimeUtc failed for " + sFilePath + " - " + ex.Message);
                }
            }
        }

        public FileTimesStorage(string path, string basePath) {
            _path = path;
            _basePath = basePath;
            _times = new Dictionary<string, FileTimesInfo>();
            // Load runs inside the base constructor, so it sees subclass property overrides but
            // none of the fields a subclass constructor sets afterwards.
            Load();
        }

        public void CleanUp()
        {
            if (!_beInfoFilePathAware)
                return;
            if (!_skipMissingFilesOnSave)
                return;

            // Keys are collected first and removed in a second pass, because the dictionary cannot
            // change while it is being enumerated.
            var toremove = new List<string>();
            foreach (var kvp in _times)
            {
                var sFilenameRemote = kvp.Key;
                var tinfo = kvp.Value;

                var pathLocal = Path.Combine(_path, tinfo.FileName);
                if (!File.Exists(pathLocal))
                    toremove.Add(sFilenameRemote);
            }
            foreach (var sFilename in toremove)
                _times.Remove(sFilename);
        }


        public void Save(bool fForce = false)
        {
            if (!fForce && !m_fDirty)
                return;

            CleanUp();

            var tostore = new List<FileTimesInfo>();
            foreach(var kvp in _times)
            {
                var tinfo = kvp.Value;
                // Checked against the disk again, so a file missing at this point is still left
                // out of the written list.
                if (_skipMissingFilesOnSave) {
                    var pathLocal = Path.Combine(_path, tinfo.FileName);
                    if (File.Exists(pathLocal))
                        tostore.Add(tinfo);
                }
                else {
                    tostore.Add(tinfo);
                }
            }

            //Als Array, um das Format konsistent zum Dropbox-Deleted-Formar zu halten
            JArray jaItems = new JArray();
            foreach (var i in tostore)
            {
                var joInfo = new JObject();
                // Uses the short keys n, dt and pdt; Load also accepts older entries written with
                // path, modified and prevlocal_modified.
                joInfo["n"] = i.FileName;
                joInfo["dt"] = i.Time;
                joInfo["pdt"] = i.PrevLocalModified;

                jaItems.Add(joInfo);
            }

            try
            {
                //Json
                var json = JsonConvert.SerializeObject(jaItems, Formatting.None, new JsonSerializerSettings {
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc
                });

                // Creates the folder if needed, so the first save into a new folder can succeed.
                Directory.CreateDirectory(_path);   //android
                File.WriteAllText(FilePath, json);
                // Cleared only after the write succeeded.
                m_fDirty = false;
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "FileModifiedTimes.Save", LogLevel.Error);
            }
        }


        /// <summary>
        /// legacy migration: _LocalModifiedTimes.json -> _Quatetec_LocalModifiedTimes.filesync
        /// </summary>
        private void _MigrateLegacyFile() {
            if (LegacyFileName == null)
                return;
            try {
                var oldPath = Path.Combine(_path, LegacyFileName);
                if (!File.Exists(oldPath))
                    return;
                //if both exist (e.g. retry after failed move) we want to get rid of the old one
                if (File.Exists(FilePath)) {
                    File.Delete(oldPath);
                    AppBase.AppBase.Singleton.Logging.Info("SYNC", "FileTimesStorage: removed stale legacy file " + oldPath + " (new file already present)");
                }
                else {
                    // Renaming keeps the legacy contents, which Load then reads from the new path.
                    File.Move(oldPath, FilePath);
                    AppBase.AppBase.Singleton.Logging.Info("SYNC", "FileTimesStorage: migrated " + LegacyFileName + " -> " + FileName + " in " + _path);
                }
            }
            catch (Exception migEx) {
                //log but don't fail - file will be recreated by the next save
                AppBase.AppBase.Singleton.Logging.Warn("SYNC", "FileTimesStorage: legacy file migration failed in " + _path + " - " + migEx.Message);
            }
        }

        /// <summary>
        /// migrate entries between key/file names if file has been renamed
        /// </summary>
        protected void _MigrateKey(string legacyFileName, string newFileName) {
            // If the new key already has an entry, that entry is kept and the old one is just
            // dropped; either way the store becomes dirty.
            var keyOld = GetKey(legacyFileName);
            if (!_times.ContainsKey(keyOld))
                return;
            var keyNew = GetKey(newFileName);
            if (!_times.ContainsKey(keyNew)) {
                var fti = _times[keyOld];
                fti.FileName = newFileName;
                _times[keyNew] = fti;
            }
            _times.Remove(keyOld);
            m_fDirty = true;
        }

        protected virtual void _OnLoaded() {
        }

        public void Load()
        {
            try {
                _MigrateLegacyFile();
                if (!File.Exists(FilePath))
                    return;
                string sData = "";
                int nTry = 0;
                // Up to three read attempts; if all of them fail, sData stays empty.
                do {
                    try {
                        sData = File.ReadAllText(FilePath);
                        break;
                    }
                    catch (Exception)
                    {
                        //Happens on file read/write HTC On native file access
                        nTry++;
                    }
                } while (nTry < 3);
                if (sData == "") {
                    AppBase.AppBase.Singleton.Logging.Warn("SYNC", "FileTimesStorage.Load, Cannot read file " + FilePath);
                }

                var jtData = JToken.Parse(sData);
                _times.Clear();

                JArray joItems = jtData as JArray;
                //_times must be cleared before, even if deserialized jtData results null, 
                //because clearing MUST happen after a logout.
                if (joItems == null) {
                    AppBase.AppBase.Singleton.Logging.Warn("SYNC", "FileTimesStorage: Error loading modifiedtimes. No Array");
                    return;
                }                
                //Fix LocalModifiedTimes (migrate form old entries)
                for (int i = 0; i < joItems.Count; i++)
                {
                    var joItem = (JObject)joItems[i];

                    // Newer entries carry the bare name in n; older ones carry a full path, of
                    // which only the file name is kept.
                    var sFilename = "";
                    if(joItem.ContainsKey("n"))
                        sFilename = (string)joItem["n"];
                    else
                        sFilename = Path.GetFileName((string) joItem["path"]);

                    var key = GetKey(sFilename);
                    // If a name appears twice, the first entry wins.
                    if (!_times.ContainsKey(key))
                    {
                        var fti = new FileTimesInfo(sFilename);
                        if (joItem.ContainsKey("dt"))
                        {
                            fti.Time = (DateTime)joItem["dt"];
                            fti.PrevLocalModified = (DateTime)joItem["pdt"];
                        }
                        else if (joItem.ContainsKey("modified")) {
                            //wait for some versions to migrate
                            fti.Time = (DateTime)joItem["modified"];
                            fti.PrevLocalModified = (DateTime)joItem["prevlocal_modified"];
                        }
                        else {
                            // An entry in neither format is still stored, with both times left at
                            // MinValue.
                            AppBase.AppBase.Singleton.Logging.Warn("SYNC", "FileTimesStorage: Invalid entry " + sFilename + " in file " + FilePath);
                        }
                        _times[fti.Key] = fti;
                    }
                }

                // Called only after an array has been parsed and loaded.
                _OnLoaded();

            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "FileModifiedTimes.Load", LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can keep using it while the store changes.
        /// </summary>
        public List<string> GetFilenames() {
            return new List<string>(_times.Keys);
        }

    }
}
