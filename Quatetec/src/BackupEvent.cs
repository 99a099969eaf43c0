/*
 * Carries journal events and import items as plain data, and folds event lists into running backup
 * statistics. BackupStats.Add widens the time range for every event, then, for events with a
 * version file that are not restores, counts version files, non-tombstone versions, distinct saved
 * or deleted entry GUIDs and bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Quatetec
{
	public sealed class BackupEvent
	{
		public DateTime Time;
		public string Kind;
		public string Guid;
		public BackupOrigin Origin;
		public string VersionFile;
		public long LastModified;
		public string ContentHash;
		public string Detail;

		/// <summary>
		/// Deleted entries and attachments still count as version files in BackupStats, but not as
		/// versions.
		/// </summary>
		public bool IsTombstone => Kind == KeychainBackupJournal.KIND_ENTRY_DELETED || Kind == KeychainBackupJournal.KIND_ATTACHMENT_DELETED;

		// The size of this event's version file; -1 is not yet resolved.
		public long Size = -1;
	}

	public sealed class BackupImportItem
	{
		public string Kind;
		public string Guid;
		public string SourcePath;
		public DateTime Time;
		public DateTime? KnownAt;
	}

	public sealed class BackupStats
	{
		public int Histories;
		public int DeletedHistories;
		public int Versions;
		public int VersionFiles;
		public int Entries;
		public long TotalBytes;
		public DateTime? Oldest;
		public DateTime? Newest;

		// Where the size is not known, the version file is statted; a file gone from the store
		// contributes nothing.
		internal void Add(List<BackupEvent> events, string folder)
		{
			// The set is distinct per call only: Entries adds this call's GUID count, so repeated
			// calls can count one GUID twice.
			var saved = new HashSet<string>(StringComparer.Ordinal);
			foreach (var e in events)
			{
				if (Oldest == null || e.Time < Oldest) Oldest = e.Time;
				if (Newest == null || e.Time > Newest) Newest = e.Time;
				if (e.VersionFile == null || e.Kind == KeychainBackupJournal.KIND_RESTORE_ENTRY || e.Kind == KeychainBackupJournal.KIND_RESTORE_KEYCHAIN) continue;

				VersionFiles++;
				if (!e.IsTombstone) Versions++;

				if (e.Guid != null && (e.Kind == KeychainBackupJournal.KIND_ENTRY_SAVED || e.Kind == KeychainBackupJournal.KIND_ENTRY_DELETED)) saved.Add(e.Guid);

				long size = e.Size;
				// With no folder, an unresolved size of -1 adds nothing, since only positive sizes
				// are summed.
				if (size < 0 && folder != null)
				{
					var file = new FileInfo(Path.Combine(folder, e.VersionFile.Replace('/', Path.DirectorySeparatorChar)));
					size = file.Exists ? file.Length : 0;
				}
				if (size > 0) TotalBytes += size;
			}
			Entries += saved.Count;
		}
	}
}
