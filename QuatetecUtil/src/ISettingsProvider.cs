namespace Quatetec.Util
{
    /// <summary>
    /// A flat store of named string values (file, registry, ...). SettingsStore adds the typed
    /// access on top.
    /// </summary>
    public interface ISettingsProvider
    {
        string OnGetValue(string sValueName, string sDefault = null);
        void OnSetValue(string sValueName, string sValue);
        void OnDeleteValue(string sValueName);
        string[] OnGetValueNames();
        void OnClearAll();
        void OnFlush();
    }
}
