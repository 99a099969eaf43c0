/*
 * Describes one keychain by the path of its header file. Name, folder and availability come from
 * that path. The sync state comes from two availability flags, and local entry and attachment
 * files are found through the FileKeychainStorage name patterns. The encryption format is taken
 * from the first four bytes of the header, read once and cached until the FilePath setter clears
 * the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Quatetec.AppBase;
using Quatetec.Cloud;

namespace Quatetec
{
  /// <summary>Beschreibt einen Keychain ueber den Pfad seiner Header-Datei.</summary>
  public abstract class KeychainInfo : IComparable
  {
    /// <summary>
    /// Header file path. Name, Path, IsAvailable and the encryption check all derive from it.
    /// </summary>
    protected string m_sFilePath;
    List<string> m_listAttachmentEntries;
    protected Quatetec.Cloud.CloudItem _cloudItem;
    public const string NEW_ENCRYPTION = "EC04";
    public const string OLD_ENCRYPTION = "EC03";

    /// <summary>
    /// Null means not yet read. The internal FilePath setter resets it so a new path is read again.
    /// </summary>
    string _encryptionType;

    public abstract BasicSyncState BasicSyncState { get; }
    public bool IsInitialCloudRefreshDone { get; set; }
    public KeychainLocation Location { get; protected set; }

    public KeychainInfo(string sFilePath) { m_sFilePath = sFilePath; }

    /// <summary>"Wörter.spm"</summary>
    public virtual string FileName { get { return System.IO.Path.GetFileName(m_sFilePath); } }
    /// <summary>"C:\KeyChains\Wörter.spm"</summary>
    public string FilePath { get { return m_sFilePath; } internal set { m_sFilePath = value; _encryptionType = null; } }
    /// <summary>"Wörter" (auch bei ".esf"-Endung)</summary>
    public string Name
    {
      get
      {
        if (!String.IsNullOrEmpty(m_sFilePath))
        {
          // The extension is lowercased before the check, so "C:\K\Wörter.ESF" gives "Wörter",
          // while "notes.txt" keeps its full name "notes.txt".
          string sExtension = System.IO.Path.GetExtension(m_sFilePath).ToLower();
          if (sExtension == ".spm" || sExtension == ".esf")
            return System.IO.Path.GetFileNameWithoutExtension(m_sFilePath);
          else
            return System.IO.Path.GetFileName(m_sFilePath);
        }
        // Null only without a path; ToString turns this into an empty string.
        return null;
      }
    }		// Name ohne Dateiendung
    public bool IsAvailable
    {
      get
      {
        try
        {
          // Any exception during the check counts as not available.
          return !string.IsNullOrEmpty(m_sFilePath) && File.Exists(m_sFilePath);
        }
        catch { return false; }
      }
    }
    public override string ToString()
    {
      string sName = Name;
      return (sName == null ? "" : sName);
    }
    public virtual int CompareTo(object aObject)
    {
      // Orders by Name, ignoring case. An argument that is not a KeychainInfo throws
      // InvalidCastException, and null throws NullReferenceException.
      KeychainInfo aInfo = (KeychainInfo)aObject;
      return String.Compare(Name, aInfo.Name, StringComparison.InvariantCultureIgnoreCase);
    }
    public List<string> AttachmentEntries
    {
      get { return m_listAttachmentEntries; }
      set { m_listAttachmentEntries = value; }
    }
    /// <summary>
    /// Results come in a fixed order: entry files, then attachments, then the header path last.
    /// </summary>
    public List<string> GetLocalFiles(bool bAddEntryFiles = false, bool bAddHeaderFile = false, bool bAddAttachments = false)
    {
      var listFiles = new List<string>();
      if (bAddEntryFiles)
      {
        // The wildcard pattern only prefilters the header's folder; each hit is confirmed by
        // IsEntryFileName against the keychain name.
        foreach (var sEntryFileName in Directory.EnumerateFiles(this.Path, Quatetec.Encryption.FileKeychainStorage.EntrySearchPattern(this.Name)))
        {
          if (Quatetec.Encryption.FileKeychainStorage.IsEntryFileName(sEntryFileName, this.Name))
            listFiles.Add(sEntryFileName);
        }
      }
      if (bAddAttachments)
      {
        foreach (var sEntryFileName in Directory.EnumerateFiles(this.Path, Quatetec.Encryption.FileKeychainStorage.AttachmentSearchPattern(this.Name)))
        {
          if (Quatetec.Encryption.FileKeychainStorage.IsAttachmentFileName(sEntryFileName, this.Name))
            listFiles.Add(sEntryFileName);
        }
      }
      if (bAddHeaderFile)
        listFiles.Add(this.FilePath);
      return listFiles;
    }
    public string Path
    {
      get { return System.IO.Path.GetDirectoryName(m_sFilePath); }
    }
    public virtual CloudItem CloudItem
    {
      get { return _cloudItem; }
      set { _cloudItem = value; }
    }

    protected BasicSyncState _GetFromInfo(bool isLocalAvailable, bool isCloudAvailable)
    {
      // Uses the non-short-circuit & on two bools, which gives the same result as &&.
      if (isLocalAvailable & isCloudAvailable)
        return BasicSyncState.LocalAndRemote;
      else if (isLocalAvailable)
        return BasicSyncState.LocalOnly;
      else if (isCloudAvailable)
        return BasicSyncState.RemoteOnly;
      // Neither side present, so the state cannot be told.
      return BasicSyncState.Unknown;
    }
    /// <summary>
    /// The header's marker decides the format. A keychain without a local header file counts as
    /// new format when it is a KeychainInfoEx.
    /// </summary>
    public bool UseNewEncryptionFormat => IsAvailable ? EncryptionType == NEW_ENCRYPTION : this is KeychainInfoEx;

    string EncryptionType
    {
      get
      {
        // The value is read once per file path and cached. An empty string from a failed read is
        // cached as well and is not retried.
        if (_encryptionType == null)
        {
          _encryptionType = GetEncryptionType(FilePath);
        }
        return _encryptionType;
      }
    }

    public static string GetEncryptionType(string filePath)
    {
      BinaryReader reader = null;
      try
      {
        reader = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read));
        // Reads the format marker compared against EC04 or EC03. A file shorter than four bytes
        // yields a shorter string that matches neither.
        byte[] bEncryptionType = reader.ReadBytes(4);
        return Encoding.UTF8.GetString(bEncryptionType);
      }
      catch (Exception ex)
      {
        AppBase.AppBase.Singleton.Logging.Exception(ex, "KeychainInfo: Cannot read or open file: " + filePath, Quatetec.Util.LogLevel.Warn);
      }
      finally
      {
        // Closing the reader also closes the FileStream it wraps.
        if (reader != null) reader.Close();
      }
      // After a logged failure the empty string makes UseNewEncryptionFormat false for an
      // available header.
      return "";
    }
  }
}
