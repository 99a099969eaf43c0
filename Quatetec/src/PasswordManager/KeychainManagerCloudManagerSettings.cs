/*
 * Configures the CloudFileManager that KeychainFileManager creates: local base is the documents
 * path, cloud names are "Quatetec" and "Keychains", and depth is 0. Every folder is managed and no
 * file is, matching that manager's view of each keychain as a subfolder of the base. Nothing is
 * marked for syncing, and deleted items are not tracked.
 */
using Quatetec.AppBase;
using Quatetec.Cloud;
using Quatetec.Util;

namespace Quatetec.PasswordManager
{
  public class KeychainManagerCloudManagerSettings : ICloudManagerSettings
  {

    public string LocalBaseFolder
    {
      get
      {
        // KeychainFileManager.RefreshListAsync builds header paths from MyDocumentsPath itself,
        // not from this setting.
        return AppBase.AppBase.Singleton.MyDocumentsPath;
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
        return "Keychains";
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
      return false;
    }

    public bool IsFolderManaged(string pathID)
    {
      return true; // every folder is managed
    }

    public bool ShouldFileBeSynced(ManagedFile file)
    {
      return false;
    }

    public bool ShouldFolderBeSynced(ManagedFolder folder)
    {
      return false;
    }

    public string ValidateFileContent(string fileName, string filePath)
    {
      return null;
    }

    public bool TrackDeletedItems
    {
      get { return false; }
    }

    public IFileVersionSink FileVersionSink
    {
      get { return null; }
    }

  }

}
