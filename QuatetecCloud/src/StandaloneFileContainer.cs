/*
 * Specializes FileContainer so it works from a container path and an extraction path alone.
 * Optional delegates let the caller decide which items are skipped during extraction and what file
 * name each extracted item gets. File times go to a private storage that keeps nothing, so every
 * read yields DateTime.MinValue and no file names are ever listed.
 */
using System;
using System.Collections.Generic;
using Quatetec.Cloud;

namespace Quatetec.Cloud
{
    public class StandaloneFileContainer : FileContainer
    {
        private readonly Func<FileContainer.Item, bool> _skipExtract;
        private readonly Func<FileContainer.Item, string> _mapFileName;

        public StandaloneFileContainer(string containerPath, string extractionPath, Func<FileContainer.Item, bool> skipExtract = null, Func<FileContainer.Item, string> mapFileName = null)
            : base(containerPath, extractionPath, new NullFileTimesStorage())
        {
            _skipExtract = skipExtract;
            _mapFileName = mapFileName;
        }

        protected override List<string> GetFiles(bool validateContent)
        {
            return null;
        }

        protected override bool SkipExtract(FileContainer.Item item)
        {
            // With no delegate nothing is skipped; otherwise the delegate's answer is used for
            // each item.
            return _skipExtract != null && _skipExtract(item);
        }

        protected override string GetExtractedFileName(FileContainer.Item item)
        {
            // Without a mapping delegate the item keeps its own FileName.
            if (_mapFileName == null)
                return item.FileName;

            return _mapFileName(item);
        }

        /// <summary>
        /// A stored time is discarded, so reading it back still returns DateTime.MinValue.
        /// </summary>
        private class NullFileTimesStorage : IFileTimesStorage
        {
            public DateTime this[string filename]
            {
                get => DateTime.MinValue;
                set { }
            }

            public void Load() { }

            public void Save(bool fForce = false) { }

            public List<string> GetFilenames()
            {
                return new List<string>();
            }
        }
    }
}
