using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Quatetec.Util;

namespace Quatetec.Encryption
{
    /// <summary>
    /// One keychain entry: title, type, timestamps (Unix seconds, UTC), data fields and user-defined
    /// fields, kept as UTF-8 JSON in its own container &lt;name&gt;_&lt;guid&gt;.spe. An attachment is a
    /// second container &lt;name&gt;_&lt;guid&gt;.bin. Both are encrypted with the keychain's entry key.
    /// </summary>
    public class GenericEntry
    {
        /// <summary>
        /// The JSON payload of an entry container.
        /// </summary>
        public class GenericEntryJsonData
        {
            public int? Type { get; set; }
            public string Title { get; set; }
            public long CreatedAt { get; set; }
            public long LastModified { get; set; }
            public Dictionary<string, string> Data { get; set; }
            public Dictionary<string, string> UserData { get; set; }
        }

        protected EncryptedContainer m_container;
        protected Keychain m_keychain;
        protected byte[] m_password;
        protected bool m_loaded;   // the content is new or was loaded, so Close may save it
        protected bool m_dirty;
        private string m_title;
        private long m_createdAt;
        private Dictionary<string, string> m_data = new Dictionary<string, string>();
        private Dictionary<string, string> m_userData = new Dictionary<string, string>();

        /// <summary>
        /// A new, unsaved entry with a GUID of its own.
        /// </summary>
        public GenericEntry(int type)
        {
            m_container = new EncryptedContainer();
            Type = type;
            Guid = System.Guid.NewGuid().ToString();
            m_createdAt = LastModified = _Now();
            m_loaded = true;
            m_dirty = true;
        }

        /// <summary>
        /// An entry for a container the keychain has opened. The payload is one JSON document, so a
        /// metadata-only load has decoded it in full as well. The container gets the current entry
        /// key, which may differ from a fallback key that opened it.
        /// </summary>
        public GenericEntry(EncryptedContainer container, GenericEntryJsonData data, byte[] password, Keychain keychain, string guid, bool metaDataOnly)
        {
            m_container = container;
            m_keychain = keychain;
            Guid = guid;
            _Load(data);
            SetPassword(password);
        }

        public string Guid { get; private set; }
        public int? Type { get; private set; }
        public long LastModified { get; private set; }
        public Exception LastActionError { get; protected set; }

        public string Title
        {
            get { return m_title; }
            set { if (m_title != value) { m_title = value; m_dirty = true; } }
        }

        public long CreatedAt
        {
            get { return m_createdAt; }
            set { m_createdAt = value; m_dirty = true; }
        }

        public int Rounds
        {
            get { return m_container.Rounds; }
            set { m_container.Rounds = value; m_dirty = true; }
        }

        public string GetGuid()
        {
            return Guid;
        }

        public void UseNewEncryptionFormat()
        {
            m_container.UseNewEncryptionFormat();
        }

        /// <summary>
        /// Binds the entry to its store in the keychain; an empty guid keeps the entry's own.
        /// </summary>
        public void SetKeychain(Keychain keychain, string guid)
        {
            if (!string.IsNullOrEmpty(guid))
                Guid = guid;
            m_keychain = keychain;
            m_container.Bind(_GetStore(keychain));
        }

        public void SetPassword(byte[] password)
        {
            m_password = password;
            m_container.SetPassword(password, false);
        }

        public string GetData(string key, string defaultValue)
        {
            return m_data.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public Dictionary<string, string> GetData()                  { return m_data; }
        public bool DataContainsKey(string key)                      { return m_data.ContainsKey(key); }
        public void SetData(string key, string value)                { m_data[key] = value; m_dirty = true; }
        public void RemoveData(string key)                           { m_dirty |= m_data.Remove(key); }
        public Dictionary<string, string> GetUserData()              { return m_userData; }
        public void SetUserData(string key, string value)            { m_userData[key] = value; m_dirty = true; }
        public void RemoveUserData(string key)                       { m_dirty |= m_userData.Remove(key); }

        /// <summary>
        /// Writes the entry when forced or changed, with a fresh IV and LastModified set to now.
        /// reencrypt applies the entry key again first. Returns false with LastActionError set.
        /// </summary>
        public bool Save(bool force, bool reencrypt)
        {
            LastActionError = null;
            if (!force && !m_dirty)
                return true;
            try
            {
                if (reencrypt && m_password != null)
                    m_container.SetPassword(m_password, false);
                long now = _Now();
                GenericEntryJsonData data = new GenericEntryJsonData { Type = Type, Title = m_title, CreatedAt = m_createdAt, LastModified = now, Data = m_data, UserData = m_userData };
                // A fresh array each time: the container zeroes it once encrypted.
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                m_container.RegenerateIV();
                m_container.SetData(json, json.Length);
                int rc = m_container.Save();
                if (rc != 0)
                    throw new InvalidOperationException("Saving '" + m_title + "' failed (" + rc + "), no key set");
                LastModified = now;
                m_loaded = true;
                m_dirty = false;
                return true;
            }
            catch (Exception x)
            {
                LastActionError = x;
                return false;
            }
        }

        /// <summary>
        /// Saves a changed entry, then drops the plaintext and keys held by its container.
        /// </summary>
        public void Close()
        {
            LastActionError = null;
            if (m_loaded && m_dirty)
                Save(false, false);
            m_container.Reset();
        }

        /// <summary>
        /// Writes the attachment container with the entry key and records it in the data fields;
        /// Save stores the entry itself.
        /// </summary>
        public void Attach(byte[] data, string displayName)
        {
            EncryptedContainer ec = _AttachmentContainer();
            ec.UseNewEncryptionFormat();
            ec.Rounds = Rounds;
            byte[] copy = (byte[])data.Clone();
            ec.SetData(copy, copy.Length);
            if (ec.Save() != 0)
                throw new InvalidOperationException("The attachment of '" + m_title + "' could not be encrypted");
            SetData("binaryfilename", FileKeychainStorage.AttachmentFileName(m_keychain.Name, Guid));
            SetData("binaryfiledisplayname", displayName);
        }

        /// <summary>
        /// The decrypted attachment, or null when it is missing or the entry key does not open it.
        /// </summary>
        public byte[] OpenAttachment()
        {
            EncryptedContainer ec = _AttachmentContainer();
            return ec.Open() == 0 ? ec.GetData() : null;
        }

        public void RemoveAttachment()
        {
            if (m_keychain != null && m_keychain.Storage != null)
                m_keychain.Storage.DeleteAttachment(Guid);
            RemoveData("binaryfilename");
            RemoveData("binaryfiledisplayname");
            RemoveData("binaryfile_cloudsync");
        }

        protected virtual IContainerStore _GetStore(Keychain keychain)
        {
            return keychain.Storage.GetEntry(Guid);
        }

        /// <summary>
        /// Opens the bound container and loads its JSON (header and info cache). The payload is one
        /// JSON document, so metaDataOnly loads it in full as well.
        /// </summary>
        public ResultCode Open(bool metaDataOnly)
        {
            LastActionError = null;
            int rc = m_container.Open();
            if (rc != 0)
                return (ResultCode)rc;
            try
            {
                byte[] plain = m_container.GetData();
                _Load(JsonConvert.DeserializeObject<GenericEntryJsonData>(Encoding.UTF8.GetString(plain)));
                Array.Clear(plain, 0, plain.Length);
                return ResultCode.RESULT_SUCCESS;
            }
            catch (Exception x)
            {
                LastActionError = x;
                return ResultCode.RESULT_ERROR;
            }
        }

        private void _Load(GenericEntryJsonData data)
        {
            Type = data.Type;
            m_title = data.Title;
            m_createdAt = data.CreatedAt;
            LastModified = data.LastModified;
            m_data = data.Data ?? new Dictionary<string, string>();
            m_userData = data.UserData ?? new Dictionary<string, string>();
            m_loaded = true;
            m_dirty = false;
        }

        private EncryptedContainer _AttachmentContainer()
        {
            if (m_keychain == null || m_keychain.Storage == null)
                throw new InvalidOperationException("The entry '" + m_title + "' belongs to no keychain");
            EncryptedContainer ec = new EncryptedContainer();
            ec.Bind(m_keychain.Storage.GetAttachment(Guid));
            ec.SetPassword(m_password, false);
            return ec;
        }

        private static long _Now()
        {
            return TimeHelper.GetTimestamp(DateTime.UtcNow, false);
        }
    }
}
