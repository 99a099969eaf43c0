using System;

namespace Quatetec.Cloud
{
    // Describes a directory on the cloud, used by GetListAsync
    public class CloudFolder : CloudItem
    {
        public string Name; // The display name

        public CloudFolder() { }

        /// <summary>
        /// The ID parameter is named as a revision, but it is stored as the item ID.
        /// </summary>
        public CloudFolder(string sName, DateTime dtModified, string sRevisionID, string sParentID) : base(dtModified, sRevisionID, sParentID)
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
