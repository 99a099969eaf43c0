using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Quatetec.Encryption
{
    /// <summary>
    /// The keychain header &lt;name&gt;.spm, an entry of type 1. Keys: the password gives the 32-byte
    /// pre-key (_DerivePassword, PBKDF2-SHA256), the header's KDF (Argon2id or PBKDF2) turns the
    /// pre-key into the derived header key that opens this container. The data field "entrykey"
    /// (hex) holds the entry key for entries, attachments and the info cache, so a new password or
    /// salt re-encrypts the header alone.
    /// </summary>
    public class HeaderEntry : GenericEntry
    {
        private const string ENTRYKEY = "entrykey";
        private const string ENTRYKEY_BACKUPS = "entrykey_backups";   // earlier entry keys, hex, comma-separated
        private const string ENTRYPASSWORD = "entrypassword";         // legacy entry key, hex

        public HeaderEntry() : base(1)
        {
            m_loaded = false;
            m_dirty = false;
        }

        public byte[] Salt
        {
            get { return m_container.Salt; }
            set { m_container.Salt = value; }
        }

        public void Prefetch()                              { m_container.Prefetch(); }
        public bool CheckPassword()                         { return m_container.CheckPassword(); }
        public void UseArgon2id(byte t_cost, byte m_cost, byte parallelism) { m_container.UseArgon2id(t_cost, m_cost, parallelism); }
        public bool Is2FA()                                 { return (m_container.GetPasswordType() & 2) != 0; }
        public bool HasKeyDevicePassword()                  { return (m_container.GetPasswordType() & 1) != 0; }
        public void SetKeyDevicePassword(bool on)           { m_container.SetKeyDevicePassword(on); }
        public void SetTwoFactorPassword(bool on)           { m_container.SetTwoFactorPassword(on); }
        public byte[] GetKeydeviceGUID()                    { return m_container.GetKeydeviceGUID(); }
        public void SetKeydeviceGUID(byte[] guid16)         { m_container.SetKeydeviceGUID(guid16); }
        public string GetHeaderDiagnostics()                { return m_container.GetHeaderDiagnostics(); }
        public byte[] GetDerivedPassword()                  { return m_container.GetDerivedPassword(); }
        public void SetDerivedKey(byte[] derivedKey)        { m_container.SetDerivedKey(derivedKey); }

        /// <summary>
        /// Checks the current pre-key against the stored header, then saves the header with the new
        /// pre-key. A salt set through Salt is kept: the check reads the stored salt back, so it is
        /// put in again before the save.
        /// </summary>
        public ResultCode ChangePassword(byte[] newPassword)
        {
            LastActionError = null;
            byte[] salt = m_container.Salt;
            if (!m_container.CheckPassword())
                return ResultCode.RESULT_PASSWORD_WRONG;
            if (!m_loaded)
            {
                ResultCode rc = Open(false);
                if (rc != ResultCode.RESULT_SUCCESS)
                    return rc;
            }
            m_container.Salt = salt;
            SetPassword(newPassword);
            return Save(true, false) ? ResultCode.RESULT_SUCCESS : ResultCode.RESULT_ERROR;
        }

        /// <summary>
        /// The 32-byte pre-key: PBKDF2-SHA256 of the password over the salt. 0 rounds (Argon2id
        /// headers report 0) count as 1000. The key device derivation appends the header's key
        /// device GUID to the password.
        /// </summary>
        public byte[] _DerivePassword(byte[] password, byte[] salt, int rounds, bool keyDeviceDerivation)
        {
            byte[] input = password;
            if (keyDeviceDerivation)
            {
                byte[] guid = GetKeydeviceGUID() ?? new byte[16];
                input = new byte[password.Length + guid.Length];
                Buffer.BlockCopy(password, 0, input, 0, password.Length);
                Buffer.BlockCopy(guid, 0, input, password.Length, guid.Length);
            }
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(input, salt, rounds > 0 ? rounds : 1000, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }

        /// <summary>
        /// The entry key. Throws InvalidOperationException when the header holds none.
        /// </summary>
        public byte[] GetPassword()
        {
            byte[] key = _HexOrNull(GetData(ENTRYKEY, ""));
            if (key == null)
                throw new InvalidOperationException("The keychain header holds no usable '" + ENTRYKEY + "'.");
            return key;
        }

        public bool HasUsableEntryKey()
        {
            return _HexOrNull(GetData(ENTRYKEY, "")) != null;
        }

        public List<byte[]> GetEntryKeyBackups()
        {
            List<byte[]> keys = new List<byte[]>();
            foreach (string hex in GetData(ENTRYKEY_BACKUPS, "").Split(','))
            {
                byte[] key = _HexOrNull(hex.Trim());
                if (key != null)
                    keys.Add(key);
            }
            return keys;
        }

        public byte[] GetLegacyPassword()
        {
            return _HexOrNull(GetData(ENTRYPASSWORD, ""));
        }

        public static string ByteArrayToString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] StringToByteArray(string hex)
        {
            if (hex.Length % 2 != 0)
                throw new FormatException("A hex string needs an even length.");
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; ++i)
                data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return data;
        }

        protected override IContainerStore _GetStore(Keychain keychain)
        {
            return keychain.Storage.Header;
        }

        // Null for an empty or malformed value.
        private static byte[] _HexOrNull(string hex)
        {
            try
            {
                return string.IsNullOrEmpty(hex) ? null : StringToByteArray(hex);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
