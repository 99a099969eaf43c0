using System;
using System.Security.Cryptography;
using System.Text;

namespace Quatetec.AppBase
{
    /// <summary>
    /// Registry settings whose values are protected for the current user (DPAPI) and stored as
    /// Base64. A value that cannot be unprotected reads as missing.
    /// </summary>
    public class SecureSettingsProviderWindows : SettingsProviderRegistry
    {
        public SecureSettingsProviderWindows(string registryPath) : base(registryPath)
        {
        }

        public override string OnGetValue(string sValueName, string sDefault = null)
        {
            string sStored = base.OnGetValue(sValueName, null);
            if (sStored == null)
                return sDefault;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sStored), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return sDefault;
            }
        }

        public override void OnSetValue(string sValueName, string sValue)
        {
            base.OnSetValue(sValueName, sValue == null ? null :
                Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(sValue), null, DataProtectionScope.CurrentUser)));
        }
    }
}
