using Newtonsoft.Json;
using Quatetec.AppBase;
using Quatetec.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quatetec.Cloud
{
    public class DeletedItems : FileTimesStorage
    {
        public const string FILENAME = "_Quatetec_DeletedItems.filesync";
        public const string LEGACY_FILENAME = "_DeletedItems.json";

        public override string FileName => FILENAME;
        public override string LegacyFileName => LEGACY_FILENAME;

        public DeletedItems(string path, string basePath) : base(path, basePath)
        {
            // Flags the base storage to be aware of the info file path; its effect lies in
            // FileTimesStorage.
            _beInfoFilePathAware = true;

            // Disable the parent's "drop entry if file is missing" behaviour: tombstones
            // intentionally track FILE DELETIONS, so a missing managed file is the EXPECTED
            // state, not a stale reference.
            _skipMissingFilesOnSave = false;
        }

        public override DateTime this[string filename]
        {
            get
            {
                string key = GetKey(filename);
                if (_times.ContainsKey(key))
                    return _times[key].Time;
                return DateTime.MinValue;
            }
            set
            {
                string key = GetKey(filename);

                // DateTime.MaxValue is a sentinel meaning "undelete": it removes the tombstone
                // instead of storing that time.
                if (value == DateTime.MaxValue)
                {
                    // Remove from delete list (file re-created / undeleted)
                    _times.Remove(key);
                }
                else
                {
                    // Monotonic guard: once a tombstone exists for this file, only a strictly
                    // newer one may replace it, so an older time never regresses it.
                    if (_times.ContainsKey(key) && _times[key].Time > value)
                        return;

                    var info = new FileTimesInfo(filename);
                    info.Time = value;
                    _times[key] = info;
                }
                m_fDirty = true;
            }
        }
    }
}
