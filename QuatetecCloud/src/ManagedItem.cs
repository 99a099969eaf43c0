/*
 * Builds slash-separated path IDs for folders and files from their parent's PathID. The root
 * PathID is "/", and children append "/" plus their own name. Deletion state lives in the parent
 * folder, so IsDeleted reads and writes through ParentFolder by the item's Name.
 */
using Newtonsoft.Json.Linq;
using Quatetec.AppBase;
using System;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Encapsulates a folder- or file object.
    /// </summary>
    public class ManagedItem
    {
        #region Attributes

        protected string _name;
        protected string _pathID;
        protected ManagedFolder _parentFolder;

        #endregion


        #region Public Accessors

        public string Name
        {
            get { return _name; }
        }

        public string PathID
        {
            get { return _pathID; }
        }

        public ManagedFolder ParentFolder
        {
            get { return _parentFolder; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// A null parent makes this item a child of the root. For example, name "docs" gives
        /// "/docs", and a child "a.txt" gives "/docs/a.txt".
        /// </summary>
        protected ManagedItem(ManagedFolder parentFolder, string name)
        {
            _name = name;
            _parentFolder = parentFolder;

            var baseID = parentFolder != null ? _parentFolder.PathID : "/";
            if (baseID != "/")
            {
                baseID += "/";
            }

            baseID += _name;
            _pathID = baseID;
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Uses the same joining rule as the constructor: parent "/" with "a.txt" gives "/a.txt",
        /// while "/docs" gives "/docs/a.txt".
        /// </summary>
        public static string GetItemPathID(string parentPathID, string name)
        {
            var baseID = parentPathID;
            if (parentPathID != "/")
            {
                baseID += "/";
            }

            baseID += name;

            return baseID;
        }

        /// <summary>
        /// Returns the text after the last slash. For example, "/docs/a.txt" gives "a.txt", "/"
        /// gives an empty string, and an ID with no slash is returned unchanged.
        /// </summary>
        public static string GetNameFromPathID(string pathID) {
            if(pathID == "/") {
                return "";
            }

            var index = pathID.LastIndexOf('/');
            if(index == -1) {
                return pathID;
            }

            return pathID.Substring(index + 1);
        }

        public override string ToString()
        {
            return _name + " (" + _pathID + ")";
        }

        #endregion

        /// <summary>
        /// Indicates wether an item is marked as deleted.
        /// </summary>
        public bool IsDeleted {
            get {
                // A folder without a parent is the root and is never reported as deleted.
                if (this is ManagedFolder && _parentFolder == null) {
                    return false;
                }

                return _parentFolder.IsItemDeleted(this is ManagedFile ? (this as ManagedFile).Name : (this as ManagedFolder).Name);
            }
            // Stores the flag in the parent folder under this item's Name.
            set { 
                _parentFolder.SetItemDeleted(this is ManagedFile ? (this as ManagedFile).Name : (this as ManagedFolder).Name, value, true);
            }
        }
    }
}
