/*
 * Settings for a cloud manager: local and cloud base paths, a depth, tests of whether files and
 * folders are managed or should be synced, file content validation, whether deleted items are
 * tracked, and the sink that receives file version events.
 */
namespace Quatetec.Cloud
{
    // ManagerSettings
    // ===============

    public interface ICloudManagerSettings
    {
        string LocalBaseFolder  { get; }
        string CloudCompanyBase { get; }
        string CloudAppBase     { get; }
        int    Depth            { get; }

        bool IsFileManaged(string pathID);
        bool IsFolderManaged(string pathID);
        bool ShouldFileBeSynced(ManagedFile file);
        bool ShouldFolderBeSynced(ManagedFolder folder);

        string ValidateFileContent(string fileName, string filePath);
        bool   TrackDeletedItems { get; }

        IFileVersionSink FileVersionSink { get; }
    }
}
