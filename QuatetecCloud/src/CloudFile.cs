using System;

namespace Quatetec.Cloud
{
    // Describes a file on the cloud (used by GetListAsync)
    public class CloudFile : CloudItem
    {
        public string FileName; // The display name such as case.xyz
        public long FileSize;

        public CloudFile() { }

        /// <summary>
        /// The ID parameter is named as a revision, but it is stored as the item ID.
        /// </summary>
        public CloudFile(string sFileName, long nFileSize, DateTime dtModified, string sRevisionID, string sParentID = "") : base(dtModified, sRevisionID, sParentID)
        {
            FileName = sFileName;
            FileSize = nFileSize;
        }

        public CloudFile(CloudFile aSource) : base(aSource)
        {
            FileName = aSource.FileName;
            FileSize = aSource.FileSize;
        }

        public override string ToString()
        {
            return FileName + "[" + ID + "]";
        }
    }
}
