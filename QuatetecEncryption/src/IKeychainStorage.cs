using System.Collections.Generic;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Storage of one keychain: its header, entries and attachments (files or a provider).
    /// </summary>
    public interface IKeychainStorage
    {
        IContainerStore Header { get; }

        void EnsureCreated();

        IEnumerable<string> EnumerateEntryIds();

        IContainerStore GetEntry(string entryId);

        /// <summary>
        /// Deletes the entry only; its attachment stays until DeleteAttachment.
        /// </summary>
        void DeleteEntry(string entryId);

        IContainerStore GetAttachment(string entryId);

        void DeleteAttachment(string entryId);
    }
}
