/*
 * Declares five enumerations of keychain choices and outcomes: adopt modes, backup origins,
 * header-change reasons, open results and storage locations.
 */
using System.Security.Cryptography;
using Quatetec.Util;

namespace Quatetec
{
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
    /// <summary>
    /// First member, so a default-initialized status reads Success.
    /// </summary>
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
