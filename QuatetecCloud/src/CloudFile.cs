using System;

namespace Quatetec.Cloud
{
    // Describes a file on the cloud (used by GetListAsync)
    public class CloudFile : CloudItem
    {
        public string FileName; // The display name such as case.xyz
        public long FileSize;

        public CloudFile() { }

        public CloudFile(string sFileName, long nFileSize, DateTime dtModified, string sID, string sParentID = "") : base(dtModified, sID, sParentID)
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
