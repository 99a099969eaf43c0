using System.Security.Cryptography;
using Quatetec.Util;

namespace Quatetec
{
  /// <summary>
  /// These enums are only declared here; their meaning depends on the code that uses them.
  /// </summary>
  public enum AdoptMode
  {
    Merge,
    Replace
  }

  public enum BackupOrigin
  {
    Local,
    Cloud,
    Baseline,
    Restore
  }

  public enum HeaderChangeReason
  {
    Saved,
    PasswordChanged,
    KeyDeviceChanged
  }

  public enum KeychainOpenStatus
  {
    Success,
    WrongPassword,
    NoKeyDevice,
    Error,
    LegacyFormat
  }

  public enum KeychainLocation
  {
    Documents,
    AppData,
    Custom
  }

}
