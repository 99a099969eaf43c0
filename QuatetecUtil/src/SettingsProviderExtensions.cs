namespace Quatetec.Util
{
	public static class SettingsProviderExtensions
	{
		/// <summary>
		/// Fallback ClearAll: iterate all value names and delete each one.
		/// Used by providers that do not support bulk clearing.
		/// </summary>
		public static void ClearAllViaIteration(ISettingsProvider p)
		{
			// A null provider or a null name list is a no-op. A flush follows so that the
			// deletions are persisted.
			if (p == null) return;
			string[] names = p.OnGetValueNames();
			if (names == null) return;
			foreach (string name in names)
				p.OnDeleteValue(name);
			p.OnFlush();
		}
	}
}
