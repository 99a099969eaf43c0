/*
 * Immutable pairing of an entry GUID with the UTC time it was modified.
 */
using System;

namespace Quatetec
{
	public sealed class ExternalEntryChange
	{
		public ExternalEntryChange(string entryGuid, DateTime modifiedUtc)
		{
			EntryGuid = entryGuid;
			ModifiedUtc = modifiedUtc;
		}

		public string EntryGuid { get; }
		public DateTime ModifiedUtc { get; }
	}
}
