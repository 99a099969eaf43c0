/*
 * Carries the identity and storage-path strings of one app and exposes them read-only through
 * IAppManifest. The public constructor copies its arguments into protected fields, and each
 * interface property returns one field unchanged, with no validation or defaulting.
 */
namespace Quatetec.AppBase
{
    public class AppManifest : IAppManifest
    {
        #region "protected"
        protected string _productID;
        protected string _name;
        protected string _baseName;
        protected string _publisher;
        protected string _basePublisher;
        protected string _baseSubName;
        protected string _dataPath;
        protected string _documentsPath;
        protected string _registryPath;
        protected string _appGroupIdentifier;
        protected string _backupPath;
        #endregion // protected

        /// <summary>
        /// Lets a subclass fill the protected fields itself; any field it leaves unset reads back
        /// as null through the interface.
        /// </summary>
        protected AppManifest()
        {
        }
        /// <summary>
        /// registryPath and backupPath are optional, so AppRegistryPath and AppBackupPath return
        /// null when omitted; null or empty values for the other arguments are stored as given.
        /// </summary>
        public AppManifest(string productID, string name, string baseName, 
            string publisher, string basePublisher, string baseSubName,
            string dataPath, string documentsPath, string registryPath = null, 
            string backupPath = null)
        {
            _productID = productID;
            _name = name;
            _baseName = baseName;
            _publisher = publisher;
            _basePublisher = basePublisher;
            _baseSubName = baseSubName;
            _dataPath = dataPath;
            _documentsPath = documentsPath;
            _registryPath = registryPath;
            _backupPath = backupPath;
        }
        #region IAppManifest
        /// <summary>
        /// Implemented explicitly, so these properties are reachable only through an
        /// IAppManifest-typed reference, not through an AppManifest-typed variable.
        /// </summary>
        string IAppManifest.AppProductID { get { return _productID; } }
        string IAppManifest.AppName { get { return _name; } }
        string IAppManifest.AppBaseName { get { return _baseName; } }
        string IAppManifest.AppPublisher { get { return _publisher; } }
        string IAppManifest.AppBasePublisher { get { return _basePublisher; } }
        string IAppManifest.AppBaseSubName { get { return _baseSubName; } }
        string IAppManifest.AppDataPath { get { return _dataPath; } }
        string IAppManifest.AppDocumentsPath { get { return _documentsPath; } }
        string IAppManifest.AppRegistryPath { get { return _registryPath; } }
        string IAppManifest.AppGroupIdentifier { get { return _appGroupIdentifier; } }
        string IAppManifest.AppBackupPath { get { return _backupPath; } }

        public void Init(AppBase app)
        {
        }

        #endregion // IAppManifest
    }
}
