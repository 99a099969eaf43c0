namespace Quatetec.Encryption
{
    /// <summary>
    /// Creates the application's typed entry classes (see Keychain.DefaultEntryFactory).
    /// </summary>
    public interface IEntryFactory
    {
        /// <summary>
        /// An entry for a container the keychain has just opened; null falls back to GenericEntry.
        /// </summary>
        GenericEntry CreateEntry(int? type, EncryptedContainer container, GenericEntry.GenericEntryJsonData data, byte[] password, Keychain keychain, string guid, bool metaDataOnly);

        /// <summary>
        /// A new, unsaved entry of the given type.
        /// </summary>
        GenericEntry CreateEmpty(int type);
    }
}
