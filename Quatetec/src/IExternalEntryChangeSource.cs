using System.Collections.Generic;

namespace Quatetec
{
  /// <summary>
  /// Source of keychain entry changes made outside Keychain.Save().
  /// </summary>
  public interface IExternalEntryChangeSource
  {
    /// <summary>
    /// Returns the change list for the given keychain name.
    /// </summary>
    IList<ExternalEntryChange> GetPendingEntryChanges(string keychainName);

    /// <summary>
    /// Called when a change returned from GetPendingEntryChanges has been applied.
    /// </summary>
    void OnEntryChangeRegistered(string keychainName, ExternalEntryChange change);
  }
}
