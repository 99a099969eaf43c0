/*
 * Abstracts a cloud storage web API behind asynchronous, cancellable operations that list a folder
 * and create, update, download, move and delete files and folders, each addressed by its
 * service-side ID and returning a result object of its own kind. Alongside these, a service
 * reports its name, display name, authorization, account, last async error, availability and
 * read-only status. It also gives its root folder alias, says whether it has a dedicated app
 * folder, and builds a web URL for a folder ID.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Quatetec.Util;

namespace Quatetec.Cloud
{
    // CloudServiceAsync
    // =================

    public interface ICloudServiceAsync
    {
        string Name { get; }
        string DisplayName { get; }
        bool IsAuthorized { get; }
        Exception LastAsyncError { get; }
        string AccountName { get; }

        // The following methods define an abstraction over the different Web-API's

        Task<GetListCloudActionResult> GetListAsync(string folderID, CancellationToken cancellationToken);
        /// <summary>
        /// The content comes from the local file path, and tModified is the modification time
        /// handed to the service along with the name and parent ID.
        /// </summary>
        Task<FileCloudActionResult> CreateFileAsync(string sLocalFilePath, string sName, string sParentID, DateTime tModified, CancellationToken cancellationToken);
        Task<FileCloudActionResult> UpdateFileAsync(string sLocalFilePath, string sID, DateTime tModified, CancellationToken cancellationToken);
        Task<DownloadFileCloudActionResult> DownloadFileAsync(string sID, string sLocalFilePath, CancellationToken cancellationToken);
        Task<CloudActionResult> DeleteFileAsync(string sID, CancellationToken cancellationToken);
        Task<FileCloudActionResult> MoveFileAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken);
        Task<FolderCloudActionResult> CreateFolderAsync(string sFolderName, string sParentID, CancellationToken cancellationToken);
        Task<FolderCloudActionResult> MoveFolderAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken);
        Task<CloudActionResult> DeleteFolderAsync(string sID, CancellationToken cancellationToken);

        string RootFolderAlias { get; }
        bool HasDedicatedAppFolder { get; }
        OnlineState Availability { get; }
        bool IsReadOnly { get; }

        string GetWebFolderURL(string sFolderID);
    }
}
