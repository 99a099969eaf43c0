/*
 * Notified before and after a managed file is replaced, and before one is deleted.
 */
namespace Quatetec.Cloud
{
    public interface IFileVersionSink
    {
        void OnManagedFileReplacing(string fileName, string localPath);
        void OnManagedFileReplaced (string fileName, string localPath);
        void OnManagedFileDeleting (string fileName, string localPath);
    }
}
