/*
 * Wraps another container store so that reads and existence checks pass through to it, while any
 * write attempt fails with InvalidOperationException.
 */
using System;
using System.IO;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Wrapper for read-only containers. OpenWrite throws InvalidOperationException.
    /// </summary>
    public sealed class ReadOnlyContainerStore : IContainerStore
    {
        private readonly IContainerStore m_inner;

        public ReadOnlyContainerStore(IContainerStore inner)
        {
            if (inner == null) throw new ArgumentNullException("inner");
            m_inner = inner;
        }

        /// <summary>
        /// Shortcut that wraps a FileContainerStore for the path.
        /// </summary>
        public static ReadOnlyContainerStore ForFile(string fullPath)
        {
            return new ReadOnlyContainerStore(new FileContainerStore(fullPath));
        }

        public bool Exists { get { return m_inner.Exists; } }

        public Stream OpenRead(out long length) { return m_inner.OpenRead(out length); }

        public Stream OpenWrite()
        {
            throw new InvalidOperationException("ReadOnlyContainerStore: write refused for " + m_inner.DisplayLocation);
        }

        public bool IsReadOnly { get { return true; } }

        /// <summary>
        /// The suffix marks the store in messages, including the write refusal.
        /// </summary>
        public string DisplayLocation { get { return m_inner.DisplayLocation + " (read-only)"; } }
    }
}
