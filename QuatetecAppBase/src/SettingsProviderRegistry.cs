/*
 * Keeps settings as string values of one subkey under HKCU, opening that key anew on each call and
 * disposing it before returning, so no handle stays open between calls. Reads open the key
 * read-only, writes create it when needed, and a null value deletes. Get and set are virtual, so a
 * subclass such as the DPAPI provider can transform each stored string.
 */
using Microsoft.Win32;
using Quatetec.Util;

namespace Quatetec.AppBase
{
    /// <summary>
    /// Settings stored as string values of one registry key under HKCU.
    /// </summary>
    public class SettingsProviderRegistry : ISettingsProvider
    {
        private readonly string m_sRegistryPath;

        public SettingsProviderRegistry(string registryPath)
        {
            m_sRegistryPath = registryPath;
        }

        public virtual string OnGetValue(string sValueName, string sDefault = null)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_sRegistryPath, false))
            {
                // A missing key or value, and a value of a non-string kind such as a DWORD, all
                // give sDefault.
                return key?.GetValue(sValueName) as string ?? sDefault;
            }
        }

        public virtual void OnSetValue(string sValueName, string sValue)
        {
            if (sValue == null)
            {
                // Null means delete, which also covers a null passed through by a subclass
                // override.
                OnDeleteValue(sValueName);
                return;
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(m_sRegistryPath))
            {
                key.SetValue(sValueName, sValue);
            }
        }

        public void OnDeleteValue(string sValueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_sRegistryPath, true))
            {
                // A missing key skips the call, and a missing value is ignored rather than thrown.
                key?.DeleteValue(sValueName, false);
            }
        }

        public string[] OnGetValueNames()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_sRegistryPath, false))
            {
                return key?.GetValueNames() ?? new string[0];
            }
        }

        public void OnClearAll()
        {
            SettingsProviderExtensions.ClearAllViaIteration(this);
        }

        public void OnFlush()
        {
            // The registry writes each value at once.
        }
    }
}
