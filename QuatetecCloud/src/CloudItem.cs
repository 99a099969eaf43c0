using System;

namespace Quatetec.Cloud
{
    // Base for file elements (Files and folders)
    public abstract class CloudItem
    {
        public DateTime Modified;
        /// <summary>
        /// An ID or a path, depending on the service.
        /// </summary>
        public string ID;       // Unique ID or PATH for the file depending on the cloud service
        public string ParentID;

        public CloudItem()
        {
        }

        public CloudItem(DateTime dtModified, string sID, string sParentID)
        {
            Modified = dtModified;
            ID = sID;
            ParentID = sParentID;
        }

        /// <summary>
        /// The copy does not take ParentID, so copies start with a null parent.
        /// </summary>
        public CloudItem(CloudItem aSource)
        {
            Modified = aSource.Modified;
            ID = aSource.ID;
        }
    }
}
