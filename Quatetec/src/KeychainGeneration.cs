using System;
using System.IO;
using Quatetec.Encryption;

namespace Quatetec
{
  /// <summary>
  /// Generation-Fingerprint (<see cref="Quatetec.Encryption.Keychain.GetGenerationFingerprint"/>)
  /// aus dem Keychain-Header lesen - zum Erkennen eines Mischzustands
  /// (anderer Keychain unter demselben Namen).
  /// </summary>
  /// <remarks>
  /// Reiner Reader - keine Seiteneffekte.
  /// </remarks>
  public static class KeychainGeneration
  {
    /// <summary>
    /// Liest den Fingerprint eines Keychain-Headers - <c>null</c> bei fehlender Datei oder
    /// Lesefehler (der Aufrufer behandelt das als «nichts zu pruefen»).
    /// </summary>
    public static string ReadFingerprint(string headerPath)
    {
      try
      {
        // A missing file and any read error both return null.
        if (string.IsNullOrEmpty(headerPath) || !File.Exists(headerPath)) return null;
        using (FileStream fs = File.OpenRead(headerPath))
          return Keychain.GetGenerationFingerprint(fs);
      }
      catch (Exception) { return null; }
    }

    /// <summary>Zwei Fingerprints sind bekannt und unterscheiden sich.</summary>
    public static bool Differs(string fingerprintA, string fingerprintB)
    {
      // If either side is null, the result is "not different". Only two known, unequal
      // fingerprints count as a conflict.
      return fingerprintA != null && fingerprintB != null
          && !string.Equals(fingerprintA, fingerprintB, StringComparison.Ordinal);
    }

    /// <summary><see cref="Differs"/> auf zwei Header-Dateipfaden.</summary>
    public static bool HeadersDiffer(string headerPathA, string headerPathB)
    {
      // Each header is read independently. A failure on one side makes the result false.
      return Differs(ReadFingerprint(headerPathA), ReadFingerprint(headerPathB));
    }
  }
}
