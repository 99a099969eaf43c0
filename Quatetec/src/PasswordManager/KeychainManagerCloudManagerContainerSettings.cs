/*
 * Container settings that both keychain file managers pass to CloudFileManager; IsFileIncluded
 * rejects every file.
 */
using Quatetec.Cloud;
using Quatetec.Util;

namespace Quatetec.PasswordManager
{
  public class KeychainManagerCloudManagerContainerSettings : ICloudFileManagerContainerSettings
  {

    public int CreationThreshold
    {
      get
      {
        return -1;
      }
    }

    public bool IsFileIncluded(ManagedFile file)
    {
      return false;
    }

  }

}
