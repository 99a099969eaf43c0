using System;

namespace Quatetec
{
  /// <summary>
  /// Mischzustand: Die lokale Kopie und die Cloud-Kopie eines Keychains
  /// sind verschiedene Keychains unter demselben Namen - Abbruch statt Verschmelzung.
  /// </summary>
  public class KeychainGenerationConflictException : Exception
  {
    /// <summary>Der Keychain-Name (ohne Endung).</summary>
    public string KeychainName { get; private set; }

    /// <summary>Mischzustand - lokale und cloudseitige Generation sind verschiedene Identitaeten.</summary>
    public KeychainGenerationConflictException(string keychainName) : this(keychainName, "Generation conflict for keychain '" + keychainName + "': the local copy and the cloud copy are different keychains under the same name. Sync is stopped to avoid merging them.") { }
    /// <param name="keychainName">Der Keychain-Name (ohne Endung).</param>
    /// <param name="message">Die Fehlermeldung.</param>
    public KeychainGenerationConflictException(string keychainName, string message) : base(message) { KeychainName = keychainName; }
  }
}
