/*
 * Configures the CloudFileManager that KeychainFileManagerAppData creates for the app-data
 * keychain list. Its local base is the app-data keychains path, and depth is 0. Every file is
 * managed and no folder is, which fits that manager's refresh: it reads keychains and deleted
 * markers from the base folder's Files, never from subfolders.
 */
using System.IO;
using Quatetec.AppBase;
using Quatetec.Cloud;
using Quatetec.Util;

namespace Quatetec.PasswordManager
{
  public class KeychainManagerCloudManagerAppDataSettings : ICloudManagerSettings, ICloudManagerLocalFolderSettings
  {

    public bool ForceLocalBaseFolder
    {
      get { return false; }
    }

    public string LocalBaseFolder
    {
      get
      {
        return KeychainListWindows.GetAppDataKeychainsPath();
      }
    }

    public string CloudCompanyBase
    {
      get
      {
        return "Quatetec";
      }
    }

    public string CloudAppBase
    {
      get
      {
        return "";
      }
    }

    public int Depth
    {
      get
      {
        return 0;
      }
    }

    public bool IsFileManaged(string pathID)
    {
      return true;
    }

    public bool IsFolderManaged(string pathID)
    {
      return false; // no folder is managed
    }

    public bool ShouldFileBeSynced(ManagedFile file)
    {
      // Compares the extension without its leading dot, so only files with the deleted-marker
      // extension are synced; a ".spm" keychain file gives false.
      return (Path.GetExtension(file.Name).TrimStart('.') == KeychainInfoLegacy.DELETEDMARKER_EXTENSION); // only .deleted files
    }

    public bool ShouldFolderBeSynced(ManagedFolder folder)
    {
      return false; // no folder is managed
    }

    public string ValidateFileContent(string fileName, string filePath)
    {
      return null;
    }

    /// <summary>
    /// KeychainFileManagerAppData also writes into the base folder's DeletedItems when it sees a
    /// deleted marker.
    /// </summary>
    public bool TrackDeletedItems
    {
      get { return true; }
    }

    public IFileVersionSink FileVersionSink
    {
      get { return null; }
    }

  }

}
