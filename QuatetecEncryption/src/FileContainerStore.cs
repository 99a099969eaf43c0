using System;
using System.IO;

namespace Quatetec.Encryption
{
    /// <summary>
    /// V1.2: back-end store for containers at a file path (local file or UNC path).
    /// Does not implement IDisposable - a live write session lives in the stream returned by OpenWrite
    /// (atomic via temp file + rename).
    /// </summary>
    public class FileContainerStore : IContainerStore
    {
        private readonly string m_fullPath;

        public FileContainerStore(string fullPath)
        {
            m_fullPath = fullPath;
        }

        /// <summary>
        /// Writes go to a temporary file and take effect on target and on reader only after the
        /// rename on dispose.
        /// </summary>
        public bool Exists { get { return File.Exists(m_fullPath); } }

        public Stream OpenRead(out long length)
        {
            // FileShare.Read lets other readers in but blocks writers while the stream is open.
            var fs = new FileStream(m_fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            length = fs.Length;
            return fs;
        }

        public Stream OpenWrite()
        {
            return new AtomicWriteStream(m_fullPath);
        }

        public bool IsReadOnly { get { return false; } }

        public string DisplayLocation { get { return m_fullPath; } }

        /// <summary>
        /// Optional hook evaluated when a write stream is opened. When this returns a non-null disposable,
        /// that disposable is held until the write stream is disposed.
        /// </summary>
        public static Func<IDisposable> WriteScopeFactory { get; set; }

        /// <summary>
        /// Write stream: entire buffer is collected in a temporary file (+ ".tmp").
        /// On Close (and only then): Flush, close handle, rename-over target (File.Replace for
        /// existing targets, File.Move otherwise), tmp deleted in any case.
        /// </summary>
        public sealed class AtomicWriteStream : FileStream
        {
            private readonly string m_targetPath;
            private readonly string m_tempPath;
            private IDisposable m_writeScope;
            private bool m_abandoned;
            private bool m_done;

            internal AtomicWriteStream(string targetPath)
                : this(targetPath, targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp")
            {
            }

            // Delegating ctor: base(tempPath) must be the first statement, but the temp name must be computed upfront.
            private AtomicWriteStream(string targetPath, string tempPath)
                : base(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)
            {
                m_targetPath = targetPath;
                m_tempPath = tempPath;
                // A failing hook must not stop the write, so the write simply runs without a
                // scope.
                try { m_writeScope = WriteScopeFactory?.Invoke(); } catch { }
            }

            /// <summary>
            /// Marks the write as abandoned: Dispose then deletes the temp file instead of committing it.
            /// </summary>
            public void Abandon()
            {
                m_abandoned = true;
            }

            protected override void Dispose(bool disposing)
            {
                // A second dispose only passes to the base class; commit and cleanup run once.
                if (m_done)
                {
                    base.Dispose(disposing);
                    return;
                }
                m_done = true;

                // Disposal from a finalizer (disposing false) never commits; the temp file is
                // deleted instead.
                bool commit = disposing && !m_abandoned;
                try
                {
                    try
                    {
                        if (commit) Flush(flushToDisk: true); // may throw -> exception propagates after cleanup
                    }
                    catch
                    {
                        commit = false;
                        throw;
                    }
                    finally
                    {
                        base.Dispose(disposing); // Close handle in any case, so the commit/rename can work
                        // The handle must be closed before Replace or Move, because the file was
                        // opened with FileShare.None.
                        if (commit) _Commit(); else _TryDeleteTemp();
                    }
                }
                finally
                {
                    // The scope is released last, after commit or cleanup, even when they throw.
                    _EndWriteScope();
                }
            }

            private void _EndWriteScope()
            {
                IDisposable scope = m_writeScope;
                m_writeScope = null;
                try { scope?.Dispose(); } catch { }
            }

            private void _Commit()
            {
                try
                {
                    if (File.Exists(m_targetPath))
                    {
                        // Replace swaps the file in place of the existing target; Move is used
                        // only when no target exists yet.
                        File.Replace(m_tempPath, m_targetPath, null); // old file as atomic predecessor
                    }
                    else
                    {
                        File.Move(m_tempPath, m_targetPath);
                    }
                }
                catch
                {
                    // The exception is rethrown so the caller sees that the target was not
                    // updated.
                    _TryDeleteTemp(); // commit failed -> remove temp, write error visible (no silent loss)
                    throw;
                }
            }

            private void _TryDeleteTemp()
            {
                // Cleanup is best effort; a leftover temp file is accepted rather than hiding the
                // original error.
                try { File.Delete(m_tempPath); } catch { }
            }
        }
    }
}
