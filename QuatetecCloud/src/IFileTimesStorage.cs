/*
 * Keeps a time per file name, with loading, saving and a listing of the stored names.
 */
using System;
using System.Collections.Generic;

namespace Quatetec.Cloud
{
    public interface IFileTimesStorage
    {
        DateTime this[string filename] { get; set; }

        void Load();
        void Save(bool fForce = false);

        List<string> GetFilenames();
    }
}
