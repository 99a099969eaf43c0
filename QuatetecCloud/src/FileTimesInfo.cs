/*
 * Holds one file's recorded time and the time it replaced, and judges whether the latest change
 * came shortly after the previous one.
 */
using System;

namespace Quatetec.Cloud
{
    public class FileTimesInfo
    {
        public string FileName;
        public DateTime Time;
        public DateTime PrevLocalModified;

        public string Key { get { return FileTimesStorage.GetKey(FileName); } }
        public bool WasLocalQuickSave {
            get {
                // E.g. a Time 20 seconds after PrevLocalModified gives true; an equal or earlier
                // Time gives false.
                var deltaSeconds = (Time - PrevLocalModified).TotalSeconds;
                return deltaSeconds > 0 && deltaSeconds <= 34;      // not negative!
            }
        }

        public FileTimesInfo(string sFileName) {
            FileName = sFileName;
            Time = DateTime.MinValue;
            PrevLocalModified = DateTime.MinValue;
        }

    }
}
