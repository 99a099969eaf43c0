namespace Quatetec.Encryption
{
    /// <summary>
    /// The local info cache &lt;name&gt;.cache: metadata for fast display, encrypted with the entry key
    /// at entry cost. A missing cache is no error; Close writes it only when it was changed.
    /// </summary>
    public class InfoCacheEntry : GenericEntry
    {
        public InfoCacheEntry() : base(2)
        {
            m_container.Rounds = 50;
            m_loaded = false;
            m_dirty = false;
        }

        protected override IContainerStore _GetStore(Keychain keychain)
        {
            return keychain.InfoCacheStore;
        }
    }
}
