using System.IO;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Binds a keychain to its header file &lt;dir&gt;/&lt;name&gt;.spm and the files beside it.
    /// </summary>
    public static class KeychainFileExtensions
    {
        /// <summary>
        /// The keychain is named after the header file and stored in the file's folder.
        /// </summary>
        public static void BindFile(this Keychain kc, string headerFilePath)
        {
            string fullPath = Path.GetFullPath(headerFilePath);
            string name = Path.GetFileNameWithoutExtension(fullPath);
            FileKeychainStorage storage = new FileKeychainStorage(Path.GetDirectoryName(fullPath), name);
            kc.Name = name;
            kc.Storage = storage;
            kc.InfoCacheStore = storage.InfoCache;
        }

        public static Keychain FromFile(string headerFilePath)
        {
            Keychain kc = new Keychain();
            kc.BindFile(headerFilePath);
            return kc;
        }

        /// <summary>
        /// The header file path, or null when the keychain is not stored in files.
        /// </summary>
        public static string GetFilePath(this Keychain kc)
        {
            FileKeychainStorage storage = kc.Storage as FileKeychainStorage;
            return storage == null ? null : storage.HeaderPath;
        }

        /// <summary>
        /// The keychain folder with a trailing separator (callers append file names), or null.
        /// </summary>
        public static string GetDirectoryPath(this Keychain kc)
        {
            FileKeychainStorage storage = kc.Storage as FileKeychainStorage;
            if (storage == null)
                return null;
            string dir = storage.DirectoryPath;
            return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
        }
    }
}
