using System;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace Quatetec.Encryption
{
    /// <summary>
    /// How the container key is derived from the password.
    /// </summary>
    public enum PasswordDerivationFunction
    {
        PBKDF_Sha1,     // EC02
        PBKDF2_Sha256,  // EC04 default, iteration count in the header
        Argon2id        // EC04, t/m/p in the header's rounds field
    }

    /// <summary>
    /// The crypto behind EncryptedContainer. The password is turned into a 32-byte key with the
    /// selected derivation and the salt. Two sub-keys are taken from that key: one for AES-256-CBC
    /// with PKCS#7 padding (IV = first 16 bytes of the 32-byte IV field), one for the HMAC-SHA256
    /// that is stored as the header verifier. The MAC covers the IV field and the ciphertext, so a
    /// wrong key or changed data is found without decrypting.
    /// </summary>
    public class EncryptionLayer
    {
        private const int KEY_SIZE = 32;
        private const int DEFAULT_ROUNDS = 600000;
        private static readonly byte[] s_encLabel = Encoding.ASCII.GetBytes("EC04-ENC");
        private static readonly byte[] s_macLabel = Encoding.ASCII.GetBytes("EC04-MAC");

        private byte[] m_salt;
        private byte[] m_iv;
        private byte[] m_mac;
        private byte[] m_password;
        private byte[] m_derivedKey;    // derived from m_password with the current settings
        private byte[] m_externalKey;   // set from outside (key device, second factor), replaces the password
        private byte[] m_memoId;        // the last derivation survives Reset, so one open derives once
        private byte[] m_memoKey;

        private PasswordDerivationFunction m_pdf = PasswordDerivationFunction.PBKDF2_Sha256;
        private int m_rounds = DEFAULT_ROUNDS;
        private byte m_tCost = 2;
        private byte m_mCost = 16;
        private byte m_parallelism = 1;

        /// <summary>
        /// PBKDF2-SHA256 with 600000 rounds, new random salt and IV.
        /// </summary>
        public void Init()
        {
            m_pdf = PasswordDerivationFunction.PBKDF2_Sha256;
            m_rounds = DEFAULT_ROUNDS;
            Reset();
        }

        /// <summary>
        /// Resets everything but the derivation settings (function, rounds, Argon2id parameters):
        /// new random salt and IV, no password, no key, no MAC. The remembered derivation stays.
        /// </summary>
        public void Reset()
        {
            m_salt = _Random(32);
            m_iv = _Random(32);
            m_mac = null;
            m_externalKey = null;
            m_derivedKey = null;
            _ClearPassword();
        }

        /// <summary>
        /// Cipher objects are made per call; what is left of the last run is its MAC.
        /// </summary>
        public void ResetEncryption()
        {
            m_mac = null;
        }

        /// <summary>
        /// EC04 cipher and MAC. Leaves an EC02 SHA-1 derivation, keeps rounds and Argon2id.
        /// </summary>
        public void UseNewEncryptionFormat()
        {
            if (m_pdf == PasswordDerivationFunction.PBKDF_Sha1)
                UsePasswordDerivationFunction(PasswordDerivationFunction.PBKDF2_Sha256);
        }

        public void UseSha1()
        {
            UsePasswordDerivationFunction(PasswordDerivationFunction.PBKDF_Sha1);
        }

        public void UsePasswordDerivationFunction(PasswordDerivationFunction pdf)
        {
            m_pdf = pdf;
            m_derivedKey = null;
        }

        public PasswordDerivationFunction GetPasswordDerivationFunction()
        {
            return m_pdf;
        }

        /// <param name="t_cost">Iterations</param>
        /// <param name="m_cost">Log2 of the memory in KiB</param>
        /// <param name="parallelism">Lanes</param>
        public void SetArgon2idParameters(byte t_cost, byte m_cost, byte parallelism)
        {
            m_tCost = t_cost;
            m_mCost = m_cost;
            m_parallelism = parallelism;
            m_derivedKey = null;
        }

        public void SetRounds(int rounds)
        {
            m_rounds = rounds;
            m_derivedKey = null;
        }

        public byte[] GetIV()               { return m_iv; }
        public void SetIV(byte[] iv)        { m_iv = iv; }
        public void GenerateIV()            { m_iv = _Random(32); }
        public byte[] GetMAC()              { return m_mac; }
        public void SetMAC(byte[] mac)      { m_mac = mac; }
        public byte[] GetSalt()             { return m_salt; }

        public void SetSalt(byte[] salt)
        {
            m_salt = salt;
            m_derivedKey = null;
        }

        /// <summary>
        /// Sets the password (a copy of the first len bytes) and drops any key set from outside.
        /// </summary>
        public void SetPassword(byte[] password, int len)
        {
            _ClearPassword();
            m_password = new byte[len];
            Buffer.BlockCopy(password, 0, m_password, 0, len);
            m_derivedKey = null;
            m_externalKey = null;
        }

        public void SetPassword(string password, int len)
        {
            byte[] pw = Encoding.UTF8.GetBytes(password.Substring(0, len));
            SetPassword(pw, pw.Length);
            Array.Clear(pw, 0, pw.Length);
        }

        /// <summary>
        /// Returns the key: the one set from outside, else the one derived from the password (null
        /// without a password). With useMemo a derivation of the same inputs done earlier is reused.
        /// </summary>
        public byte[] DerivePassword(bool useMemo)
        {
            if (m_externalKey != null)
                return m_externalKey;
            if (m_password == null)
                return null;
            if (m_derivedKey == null || !useMemo)
            {
                byte[] id = _DerivationId();
                if (useMemo && m_memoId != null && _FixedTimeEquals(id, m_memoId))
                {
                    m_derivedKey = m_memoKey;
                }
                else
                {
                    m_derivedKey = _Derive();
                    m_memoId = id;
                    m_memoKey = m_derivedKey;
                }
            }
            return m_derivedKey;
        }

        /// <summary>
        /// A copy of the key in use, or null while none was derived or set.
        /// </summary>
        public byte[] GetDerivedPassword()
        {
            byte[] key = m_externalKey ?? m_derivedKey;
            return key == null ? null : (byte[])key.Clone();
        }

        public void SetDerivedKey(byte[] derivedKey)
        {
            m_externalKey = derivedKey == null ? null : (byte[])derivedKey.Clone();
        }

        public bool HasDerivedKey()
        {
            return m_externalKey != null;
        }

        /// <summary>
        /// Drops the key in use and the remembered derivation, e.g. after it failed the MAC check.
        /// </summary>
        public void InvalidateDerivedKey()
        {
            m_externalKey = null;
            m_derivedKey = null;
            m_memoId = null;
            m_memoKey = null;
        }

        /// <summary>
        /// Drops every key and the password held by the layer.
        /// </summary>
        public void ClearDerivedKey()
        {
            InvalidateDerivedKey();
            _ClearPassword();
        }

        /// <summary>
        /// AES-256-CBC with PKCS#7 padding of the first len bytes; sets the MAC. Null without a key.
        /// </summary>
        public byte[] Encrypt(byte[] data, int len)
        {
            byte[] key = DerivePassword(true);
            if (key == null || m_iv == null)
                return null;
            try
            {
                byte[] crypt;
                using (Aes aes = _CreateAes(key))
                using (ICryptoTransform t = aes.CreateEncryptor())
                {
                    crypt = t.TransformFinalBlock(data, 0, len);
                }
                m_mac = _ComputeMAC(key, crypt, crypt.Length);
                return crypt;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the plaintext, or null when the MAC does not match (wrong key, changed data) or
        /// the padding is bad.
        /// </summary>
        public byte[] Decrypt(byte[] crypt, int len)
        {
            if (!VerifyMAC(crypt, len))
                return null;
            try
            {
                using (Aes aes = _CreateAes(DerivePassword(true)))
                using (ICryptoTransform t = aes.CreateDecryptor())
                {
                    return t.TransformFinalBlock(crypt, 0, len);
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the stored MAC against the IV and the first len bytes of the ciphertext.
        /// </summary>
        public bool VerifyMAC(byte[] crypt, int len)
        {
            byte[] key = DerivePassword(true);
            if (key == null || m_mac == null || m_iv == null || crypt == null || len < 0 || len > crypt.Length)
                return false;
            return _FixedTimeEquals(_ComputeMAC(key, crypt, len), m_mac);
        }

        /// <summary>
        /// Random text of the given length from the selected character classes.
        /// </summary>
        public static string GeneratePassword(int length, bool lower, bool upper, bool digits, bool special)
        {
            string chars = (lower ? "abcdefghijklmnopqrstuvwxyz" : "") + (upper ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : "")
                + (digits ? "0123456789" : "") + (special ? "!#$%&()*+-./:;<=>?@[]_{}" : "");
            if (chars.Length == 0)
                throw new ArgumentException("GeneratePassword: no character class selected");
            StringBuilder sb = new StringBuilder(length);
            byte[] b = new byte[1];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                while (sb.Length < length)
                {
                    rng.GetBytes(b);
                    // Bytes above the last whole multiple of chars.Length are dropped, so every
                    // character is equally likely.
                    if (b[0] < 256 - 256 % chars.Length)
                        sb.Append(chars[b[0] % chars.Length]);
                }
            }
            return sb.ToString();
        }

        private byte[] _Derive()
        {
            switch (m_pdf)
            {
                case PasswordDerivationFunction.Argon2id:
                    using (Argon2id argon = new Argon2id(m_password) { Salt = m_salt, Iterations = m_tCost, MemorySize = 1 << m_mCost, DegreeOfParallelism = m_parallelism })
                        return argon.GetBytes(KEY_SIZE);
                case PasswordDerivationFunction.PBKDF_Sha1:
                    using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(m_password, m_salt, m_rounds))
                        return kdf.GetBytes(KEY_SIZE);
                default:
                    using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(m_password, m_salt, m_rounds, HashAlgorithmName.SHA256))
                        return kdf.GetBytes(KEY_SIZE);
            }
        }

        // Hash of everything the derivation reads.
        private byte[] _DerivationId()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] settings = { (byte)m_pdf, m_tCost, m_mCost, m_parallelism };
                sha.TransformBlock(settings, 0, settings.Length, null, 0);
                sha.TransformBlock(BitConverter.GetBytes(m_rounds), 0, 4, null, 0);
                sha.TransformBlock(m_salt, 0, m_salt.Length, null, 0);
                sha.TransformFinalBlock(m_password, 0, m_password.Length);
                return sha.Hash;
            }
        }

        private byte[] _ComputeMAC(byte[] key, byte[] crypt, int len)
        {
            using (HMACSHA256 hmac = new HMACSHA256(_SubKey(key, s_macLabel)))
            {
                hmac.TransformBlock(m_iv, 0, m_iv.Length, null, 0);
                hmac.TransformFinalBlock(crypt, 0, len);
                return hmac.Hash;
            }
        }

        private Aes _CreateAes(byte[] key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = _SubKey(key, s_encLabel);
            byte[] iv = new byte[16];
            Buffer.BlockCopy(m_iv, 0, iv, 0, 16);
            aes.IV = iv;
            return aes;
        }

        private static byte[] _SubKey(byte[] key, byte[] label)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
                return hmac.ComputeHash(label);
        }

        private void _ClearPassword()
        {
            if (m_password != null)
                Array.Clear(m_password, 0, m_password.Length);
            m_password = null;
        }

        private static bool _FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            int diff = 0;
            for (int i = 0; i < a.Length; ++i)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static byte[] _Random(int size)
        {
            byte[] b = new byte[size];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            return b;
        }
    }
}
