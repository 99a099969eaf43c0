/*
 * Keeps the local modification times for one folder in a .filesync file, tied to files that
 * actually exist under _path. Reads report MinValue for absent files. Writes also stamp the file's
 * last write time and keep the previous time. Loading moves the DeletedItems entry from its legacy
 * name to its new one.
 */
using Newtonsoft.Json.Linq;
using Quatetec.AppBase;
using Quatetec.Util;
using System;
using System.Collections.Generic;
using System.IO;

namespace Quatetec.Cloud
{
    //Store local file modification times in repository
    public class FileModifiedStorage : FileTimesStorage
    {
        public const string FILENAME = "_Quatetec_LocalModifiedTimes.filesync";
        public const string LEGACY_FILENAME = "_LocalModifiedTimes.json";

        public override string FileName { get { return FILENAME; } }

        public override string LegacyFileName { get { return LEGACY_FILENAME; } }

        public FileModifiedStorage(string path, string basePath) : base(path, basePath)
        {
            // Makes reads, CleanUp and Save depend on files existing under _path; this runs after
            // the base constructor has already loaded the store.
            _beInfoFilePathAware = true;
        }

        protected override void _OnLoaded() {
            _MigrateKey(DeletedItems.LEGACY_FILENAME, DeletedItems.FILENAME);
        }

        public override DateTime this[string sFileName]
        {
            get
            {
                //Ignore non existing local files
                if (_beInfoFilePathAware && !File.Exists(Path.Combine(_path, sFileName)))
                    return DateTime.MinValue;

                var filetitle = GetKey(sFileName);
                var extensionsValid = new List<string>();
                var sExt = Path.GetExtension(filetitle);
                if (extensionsValid.Contains(sExt.Trim(new char[] { '.' })))
                {
                    var nTimestamp = TimeHelper.GetTimestampFromFilename(filetitle);
                    if (nTimestamp != null)
                    {
                        return TimeHelper.GetDateTime((long)nTimestamp, false);
                    }
                }
                if (_times.ContainsKey(filetitle))
                {
                    return _times[filetitle].Time;
                }

                return DateTime.MinValue;
            }
            set
            {
                var key = GetKey(sFileName);

                var dtToStore = value.ToUniversalTime();  // stored as utc in .filesync
                // Drops sub-millisecond ticks, e.g. 12:00:00.1234567 becomes 12:00:00.123, before
                // the value is compared and stored.
                dtToStore = dtToStore.AddTicks(-(dtToStore.Ticks % TimeSpan.TicksPerMillisecond));

                //Try to keep file modified value in sync.
                if (_beInfoFilePathAware && value != DateTime.MinValue)
                {
                    var path = Path.Combine(_path, sFileName);
                    // The file is stamped before the entry is updated; a failure is only logged
                    // and the entry is still recorded.
                    _TrySetFileLastWriteTime(path, dtToStore);  //on android it may not work if not granted somehwere external
                }

                var isDirty = false;
                if (value == DateTime.MinValue)
                {
                    // MinValue removes the entry instead of storing it.
                    _times.Remove(key);
                    isDirty = true;
                }
                else
                {
                    FileTimesInfo fti;
                    if (!_times.ContainsKey(key)) {
                        // A new entry keeps PrevLocalModified at MinValue, so WasLocalQuickSave
                        // stays false for it.
                        fti = new FileTimesInfo(sFileName);
                        _times[key] = fti;
                        fti.Time = dtToStore;
                        isDirty = true;
                    }
                    else {
                        fti = _times[key];
                    }
                    if (fti.Time != dtToStore) {
                        // The time being replaced becomes PrevLocalModified, which
                        // WasLocalQuickSave compares against.
                        fti.PrevLocalModified = fti.Time;
                        fti.Time = dtToStore;
                        isDirty = true;
                    }
                }
                // Only marks the store dirty; the times reach disk when Save is called.
                if (isDirty)
                    m_fDirty = true;
            }
        }

        /// <summary>
        /// Returns false when no entry is stored for the file.
        /// </summary>
        public bool WasLocalQuickSave(string sFileName) {
            var key = GetKey(sFileName);
            if (!_times.ContainsKey(key))
                return false;
            return _times[key].WasLocalQuickSave;
        }
    }
}
