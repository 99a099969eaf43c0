using System;

namespace Quatetec.Cloud
{
    // Describes a directory on the cloud, used by GetListAsync
    public class CloudFolder : CloudItem
    {
        public string Name; // The display name

        public CloudFolder() { }

        public CloudFolder(string sName, DateTime dtModified, string sID, string sParentID) : base(dtModified, sID, sParentID)
        {
            Name = sName;
        }

        public CloudFolder(CloudFolder aSource) : base(aSource)
        {
            Name = aSource.Name;
        }

        public override string ToString()
        {
            return Name + "[" + ID + "]";
        }
    }
}
