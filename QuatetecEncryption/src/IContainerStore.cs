using System.IO;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Where one encrypted container is kept (a file, or a provider).
    /// </summary>
    public interface IContainerStore
    {
        bool Exists { get; }

        /// <summary>
        /// Opens the container for reading; length is its full stored size.
        /// </summary>
        Stream OpenRead(out long length);

        /// <summary>
        /// Opens a stream that replaces the container when it is disposed.
        /// </summary>
        Stream OpenWrite();

        bool IsReadOnly { get; }

        /// <summary>
        /// Location for messages.
        /// </summary>
        string DisplayLocation { get; }
    }
}
