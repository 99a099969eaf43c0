/*
 * Holds one encrypted container in memory and moves it between a bound store and an
 * EncryptionLayer. The stored form is a fixed 132-byte header followed by the ciphertext; the
 * header carries magic, flags, header size, data size, a KDF field, a 32-byte salt, IV and MAC
 * verifier, and a 16-byte key device GUID. Reading runs ReadHeader, which loads the layer's key
 * derivation, salt, IV and MAC from the header, then ReadData, then either VerifyMAC
 * (CheckPassword) or Decrypt (Open); Save encrypts m_data, stores the new MAC as the verifier and
 * writes the header before the ciphertext. The header struct, the buffers, the remembered password
 * and the layer are state shared across these calls, so password, salt and IV are put back into
 * the layer after each header read. Store-bound IO in all instances is serialised through one
 * static mutex, and the report classes at the end collect per-entry load failures and render
 * summaries.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Quatetec.Interop;
using System.Collections.Generic;
using System.Text;
using static Quatetec.Interop.CStore;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Typical order of use is construct, Bind a store, SetPassword or SetDerivedKey, Open,
    /// SetData, then Save or Close; Open returns 2 and Save throws when no store is bound.
    /// </summary>
    public class EncryptedContainer
    {
        /// <summary>
        /// Does the actual key derivation, encryption, decryption and MAC work; most header setters
        /// push their values into it as well.
        /// </summary>
        private EncryptionLayer    m_el;
        private ENCRYPTED_CONTAINER_HEADER m_header;
        /// <summary>
        /// Plaintext; Save zeroes it after encrypting, so it is only meaningful between Open or
        /// SetData and the next Save.
        /// </summary>
        private byte[]             m_data;
        /// <summary>
        /// Ciphertext as read by ReadData or produced by Encrypt; WriteData writes m_paddedsize
        /// bytes of it.
        /// </summary>
        private byte[]             m_crypt;
        private byte[]             m_chunk;
        /// <summary>
        /// Remembered so CheckPassword and ChangePassword can re-apply the password to the layer
        /// after a header read or Reset.
        /// </summary>
        private byte[]             m_password;


        private IContainerStore m_store;
        /// <summary>
        /// Ciphertext length in bytes: file size minus header size after ReadHeader, or the padded
        /// plaintext length after Save.
        /// </summary>
        private int m_paddedsize;

        public EncryptedContainer()
        {
            m_header = new ENCRYPTED_CONTAINER_HEADER();

            m_el = new EncryptionLayer();

            m_el.Init();

            m_header.magic = Encoding.UTF8.GetBytes("EC04");
            m_header.flags = 0;
            // 132 is the byte count WriteHeader emits: five 4-byte fields (20), three 32-byte
            // fields (96) and the 16-byte GUID.
            m_header.headersize = 132; // sizeof(EC_HEADER) - fixed size 
            // Stored little-endian on common platforms, 600000 gives the bytes C0 27 09 00, so its
            // fourth byte is 0 and cannot be mistaken for the Argon2id marker ReadHeader checks.
            m_header.rounds = 600_000;
            m_header.iv = m_el.GetIV();
            m_header.salt = m_el.GetSalt();
            m_header.verifier = new byte[32];

            m_header.keydeviceguid = new byte[16]; //guid
            m_header.realdatasize = 0;
            
            m_paddedsize = 0;
        }

        /// <summary>
        /// Clear all data
        /// </summary>
        public void Reset()
        {
            // Zeroes the buffers in place but keeps the array references, so later code still sees
            // arrays of the old lengths filled with zeros.
            if (m_data != null && m_data.Length > 0)
                Array.Clear(m_data, 0, m_data.Length);
            if (m_crypt != null && m_crypt.Length > 0)
                Array.Clear(m_crypt, 0, m_crypt.Length);
            if (m_chunk != null && m_chunk.Length > 0)
                Array.Clear(m_chunk, 0, m_chunk.Length);

            m_header.realdatasize = 0;
            m_paddedsize = 0;

            m_el.Reset(); // Reset everything but rounds
        }

        /// <summary>
        /// Puts back the EC04 magic and the PBKDF2 round count; argon2id_params is not touched, so
        /// WriteHeader still writes Argon2 parameters if UseArgon2id ran earlier.
        /// </summary>
        public void UseNewEncryptionFormat()
        {
            m_header.magic = Encoding.UTF8.GetBytes("EC04");
            m_header.rounds = 600_000;
            m_el.UseNewEncryptionFormat();
        }

        /// <summary>
        /// Selects Argon2id as the password derivation function for NEW
        /// containers.
        /// </summary>
        /// <param name="t_cost">Iterations (default: 2)</param>
        /// <param name="m_cost">Log2 of memory in KiB (default: 16 = 64 MiB)</param>
        /// <param name="parallelism">Lanes/threads (default: 1)</param>
        public void UseArgon2id(byte t_cost = 2, byte m_cost = 16, byte parallelism = 1)
        {
            m_el.UsePasswordDerivationFunction(PasswordDerivationFunction.Argon2id);
            m_el.SetArgon2idParameters(t_cost, m_cost, parallelism);

            // The 4th byte of the rounds field marks Argon2id, the first three
            // store its parameters; the PBKDF2 iteration count stays zero.
            m_header.argon2id_params = new byte[] { parallelism, m_cost, t_cost, 97 };
            // Zeroing rounds matters only for diagnostics and the Rounds getter; WriteHeader
            // chooses argon2id_params because it is non-null.
            m_header.rounds = 0;
        }

        /// <summary>
        /// Rounds the size up to a multiple of the block size.
        /// </summary>
        /// <param name="originalsize"></param>
        /// <param name="block_size"></param>
        /// <returns></returns>
        public static int GetPaddedSize(int originalsize, int block_size = 32)
        {
            // Integer ceiling to a multiple of block_size: 33 gives (32/32+1)*32 = 64, 32 gives
            // 32, and 0 gives 32 because -1/32 truncates to 0.
            return ((originalsize - 1) / block_size + 1) * block_size;
        }

        public static int GetPaddedSizeAES(int data_size)
        {
            // Always adds between 1 and 16 bytes: 5 gives 16, 100 gives 112, and an aligned 32
            // gives 48 because a full block is added.
            int NumberOfPaddingBytes = 16 - data_size % 16;
            return data_size + NumberOfPaddingBytes;
        }

        public int Rounds
        {
            get { return m_header.rounds; }
            // Setting rounds also reconfigures the layer, so it affects the next derivation as
            // well as the written header.
            set {
                m_header.rounds = value;
                m_el.SetRounds(m_header.rounds);
            }
        }

        public byte[] Salt 
        { 
            get { return m_header.salt; }
            set { m_header.salt = value; }
        }

        public byte[] Magic 
        { 
            get { return m_header.magic; }
        }

        /// <summary>
        /// Reads the header fields in the order WriteHeader writes them, each with a single Read
        /// that must return the full count or a SystemException is thrown. It only sets up the
        /// layer and m_paddedsize; the stream is left positioned at the ciphertext for ReadData.
        /// </summary>
        public int ReadHeader(Stream s, long size)
        {
            
            byte[] magic = new byte[4];
            if (s.Read(magic, 0, magic.Length) != magic.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            m_header.magic = magic;


            byte[] flags = new byte[4];
            if (s.Read(flags, 0, flags.Length) != flags.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            // BitConverter uses the machine's byte order, matching how WriteHeader produced these
            // bytes.
            m_header.flags = BitConverter.ToInt32(flags, 0);

            byte[] headersize = new byte[4];
            if (s.Read(headersize, 0, headersize.Length) != headersize.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            m_header.headersize = BitConverter.ToInt32(headersize, 0);
            
            /* Real Data Size */
            byte[] realdatasize = new byte[4];
            // The value is checked for length only; it is not kept, as the comment near the end of
            // this method explains.
            if (s.Read(realdatasize, 0, realdatasize.Length) != realdatasize.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }
            
            /* Rounds for PBKDF2 */
            byte[] rounds = new byte[4];

            if (s.Read(rounds, 0, rounds.Length) != rounds.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            // The 4th byte marks Argon2id; then the first three bytes store the
            // Argon2 parameters [parallelism, memory exponent, t_cost] instead of
            // the PBKDF2_SHA256 iteration count.
            if (rounds[3] == 97)
            {
                // The raw 4 bytes are kept so WriteHeader can write them back unchanged, and
                // rounds is zeroed as UseArgon2id does.
                m_header.argon2id_params = rounds;
                m_header.rounds = 0;
                m_el.UsePasswordDerivationFunction(PasswordDerivationFunction.Argon2id);
                // Byte order in the field is [parallelism, m_cost, t_cost, marker], so indices 2,
                // 1, 0 map back to the (t_cost, m_cost, parallelism) argument order.
                m_el.SetArgon2idParameters(rounds[2], rounds[1], rounds[0]);
            }
            else
            {
                m_header.rounds = BitConverter.ToInt32(rounds, 0);
                m_header.argon2id_params = null;
                m_el.UsePasswordDerivationFunction(PasswordDerivationFunction.PBKDF2_Sha256);
                m_el.SetRounds(m_header.rounds);
            }
            
            /* Salt */
            byte[] salt = new byte[32];
            if (s.Read(salt, 0, salt.Length) != salt.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }
            m_header.salt = salt;
            // Salt, IV and MAC go into both the header and the layer, so the layer can derive and
            // verify without reading the header again.
            m_el.SetSalt(salt);

            /* IV */
            byte[] iv = new byte[32];
            if (s.Read(iv, 0, iv.Length) != iv.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }
            m_header.iv = iv;
            m_el.SetIV(iv);
           
            /* Verifier */
            byte[] verifier = new byte[32];
            if (s.Read(verifier, 0, verifier.Length) != verifier.Length)
            {
                throw new SystemException("Did not read header properly");
            }
            m_header.verifier = verifier;
            m_el.SetMAC(m_header.verifier);


            // Check if this is really a v1 container, which has no key device GUID
            if (Enumerable.SequenceEqual(m_header.magic, Encoding.UTF8.GetBytes("EC01")))
            {
                // A v1 header has no GUID field, so the GUID read is skipped and the container is
                // treated as EC02 from here on.
                m_header.magic = Encoding.UTF8.GetBytes("EC02");
                m_header.headersize = 132;
            }
            else
            {
                // Read Keydevice GUID
                byte[] keydeviceguid = new byte[16];
                if (s.Read(keydeviceguid, 0, keydeviceguid.Length) != keydeviceguid.Length)
                {
                    throw new SystemException("Did not read header properly");
                }
                m_header.keydeviceguid = keydeviceguid;
            }

            // The SHA-1 setting replaces the KDF chosen from the rounds field above.
            if (Enumerable.SequenceEqual(m_header.magic, Encoding.UTF8.GetBytes("EC02")))
            {
                m_el.UseSha1();
                m_el.UsePasswordDerivationFunction(PasswordDerivationFunction.PBKDF_Sha1);
            }

            // Only EC04 passes this point; any other magic, including the values set by the EC01
            // and EC02 branches, ends in InvalidOperationException before m_paddedsize is set.
            if (Enumerable.SequenceEqual(m_header.magic, Encoding.UTF8.GetBytes("EC04")))
            {
                m_el.UseNewEncryptionFormat();
                if (m_el.GetPasswordDerivationFunction() != PasswordDerivationFunction.Argon2id)
                {
                    m_el.UsePasswordDerivationFunction(PasswordDerivationFunction.PBKDF2_Sha256); // try deriving the password key with PBKDF2_Sha256 first 
                }
            }
            else
            {
                throw new InvalidOperationException("Invalid Encryption Format");
            }
            // realdatasize is reset to zero rather than taken from the field just read.
            m_header.realdatasize = 0;
            // For a 180-byte file with headersize 132, payloadsize is 48, which becomes
            // m_paddedsize and the exact count ReadData expects.
            long payloadsize = size - m_header.headersize;
            // A negative header size, a file shorter than its header, or a payload too large for
            // an int array all stop here.
            if (m_header.headersize < 0 || payloadsize < 0 || payloadsize > int.MaxValue)
            {
                throw new SystemException("Did not read header properly");
            }
            m_paddedsize = (int)payloadsize;

            // A header read replaces the salt and IV in the layer, so a remembered password is
            // applied again to match them.
            if (m_password != null && m_password.Length != 0)
            {
                m_el.SetPassword(m_password, m_password.Length);
            }
            return 0;
        }

        /// <summary>
        /// Needs ReadHeader first for m_paddedsize; a short read, for example a truncated file,
        /// throws instead of leaving part of the buffer empty.
        /// </summary>
        public int ReadData(Stream s)
        {
            m_crypt = new byte[m_paddedsize];
            if (s.Read(m_crypt, 0, m_crypt.Length) != m_paddedsize)
            {
                throw new SystemException("Did not read data array properly");
            }
            return 0;
        }


        /// <summary>
        /// The buffer is always 256 bytes, but the expected read count is the smaller of the
        /// payload size and 256.
        /// </summary>
        private int ReadVerifierChunk(Stream s)
        {
            m_chunk = new byte[256];

            if (s.Read(m_chunk, 0, m_chunk.Length) != Math.Min(m_paddedsize, 256))
            {
                throw new SystemException("Did not read validator chunk properly");
            }

            return 0;
        }

        /// <summary>
        /// Writes fixed widths regardless of array lengths, so salt, IV and verifier must hold at
        /// least 32 bytes and the GUID at least 16, or Stream.Write throws.
        /// </summary>
        public int WriteHeader(Stream s)
        {
            s.Write(m_header.magic, 0, 4);

            s.Write(BitConverter.GetBytes(m_header.flags), 0, 4);

            s.Write(BitConverter.GetBytes(m_header.headersize), 0, 4);

            // Save zeroes realdatasize before writing, so this field is 0 in files written by
            // Save.
            s.Write(BitConverter.GetBytes(m_header.realdatasize), 0, 4);

            // Argon2id: write the 4-byte Argon2 parameter field instead
            // of the PBKDF2 iteration count.
            if (m_header.argon2id_params != null)
            {
                s.Write(m_header.argon2id_params, 0, 4);
            }
            else
            {
                s.Write(BitConverter.GetBytes(m_header.rounds), 0, 4);
            }

            s.Write(m_header.salt, 0, 32);

            s.Write(m_header.iv, 0, 32);

            s.Write(m_header.verifier, 0, 32);

            s.Write(m_header.keydeviceguid, 0, 16);

            return 0;
        }

        /// <summary>
        /// Uses the m_paddedsize that Save computed from the plaintext length, not m_crypt.Length.
        /// </summary>
        public int WriteData(Stream s)
        {
            s.Write(m_crypt, 0, m_paddedsize);
            return 0;
        }

        /// <summary>
        /// Unlike Reset, this leaves m_crypt, m_paddedsize and the layer untouched and zeroes the
        /// arrays element by element.
        /// </summary>
        public void Clear()
        {
            if (m_data != null && m_data.Length > 0)
            {
                for (int i = 0; i < m_data.Length; ++i)
                    m_data[i] = 0;
            }

            if (m_chunk != null && m_chunk.Length > 0)
            {
                for (int i = 0; i < m_chunk.Length; ++i)
                    m_chunk[i] = 0;
            }

            m_header.realdatasize = 0;
        }

        /// <summary>
        /// Only stores the reference; nothing is read until Prefetch, CheckPassword or Open runs.
        /// </summary>
        public void Bind(IContainerStore store)
        {
            m_store = store;
        }

        public IContainerStore Store
        {
            get { return m_store; }
        }

        public int GetPasswordType()
        {
            // Keeps only bit 1 (key device) and bit 2 (second factor), so the result is in the
            // range 0 to 3.
            return m_header.flags & (1 | 2);
        }

        /// <summary>
        /// For an Argon2id header with default parameters the result reads "magic=EC04 type=0
        /// kdf=argon2id(t=2,m=2^16,p=1)".
        /// </summary>
        public string GetHeaderDiagnostics()
        {
            string magic = (m_header.magic != null && m_header.magic.Length == 4) ? Encoding.ASCII.GetString(m_header.magic) : "?";
            string kdf;
            byte[] ap = m_header.argon2id_params;
            if (ap != null && ap.Length == 4)
            {
                kdf = "argon2id(t=" + ap[2] + ",m=2^" + ap[1] + ",p=" + ap[0] + ")";
            }
            else
            {
                kdf = "pbkdf2(rounds=" + m_header.rounds + ")";
            }
            return "magic=" + magic + " type=" + GetPasswordType() + " kdf=" + kdf;
        }

        public byte[] GetKeydeviceGUID()
        {
            return m_header.keydeviceguid;
        }

        // The 16-byte GUID identifying which key device opens this
        // container, stored in the header.
        public void SetKeydeviceGUID(byte[] guid16)
        {
            // A null or wrong-length GUID is ignored without an error, leaving the previous GUID
            // in place.
            if (guid16 == null || guid16.Length != 16)
            {
                return;
            }
            if (m_header.keydeviceguid == null || m_header.keydeviceguid.Length != 16)
            {
                m_header.keydeviceguid = new byte[16];
            }
            // The bytes are copied, so later changes to the caller's array do not reach the
            // header.
            Buffer.BlockCopy(guid16, 0, m_header.keydeviceguid, 0, 16);
        }

        public void SetKeyDevicePassword(bool on)
        {
            if (on)
            {
                m_header.flags |= 1;
            }
            else
            {
                m_header.flags &= ~1;
            }
            // The mask drops every flag bit except bits 1 and 2, including any other bits read
            // from a header: flags 7 with SetTwoFactorPassword(false) becomes 7 & ~2 & 3 = 1.
            m_header.flags &= (1 | 2);
        }

        public void SetTwoFactorPassword(bool on)
        {
            if (on)
            {
                m_header.flags |= 2;
            }
            else
            {
                m_header.flags &= ~2;
            }
            // Same masking as SetKeyDevicePassword, so either setter clears bits above 2.
            m_header.flags &= (1 | 2);
        }

        public byte[] GetDerivedPassword()
        {
            return m_el.GetDerivedPassword();
        }

        // Adopts an already derived key (key device or second factor) in place
        // of a password.
        public void SetDerivedKey(byte[] derivedKey)
        {
            m_el.SetDerivedKey(derivedKey);
        }

        /// <summary>
        /// Salt and IV are reloaded from the header first so the password is applied against the
        /// header's values, not whatever the layer last held.
        /// </summary>
        public void SetPassword(string password)
        {
            m_el.SetIV( m_header.iv );
            m_el.SetSalt( m_header.salt );
            // The layer gets the string's UTF-16 character count, while m_password below stores
            // UTF-8 bytes whose count differs for non-ASCII text ("é" is 1 char, 2 bytes).
            m_el.SetPassword(password, password.Length);
            m_password = Encoding.UTF8.GetBytes(password);
        }

        /// <summary>
        /// use_cpassword is not read.
        /// </summary>
        public void SetPassword(byte[] password, bool use_cpassword = false)
        {
            m_el.SetIV(m_header.iv);
            m_el.SetSalt(m_header.salt);
            m_el.SetPassword(password, password.Length);
            // Both overloads remember the password (the string one as its UTF-8 bytes).
            // ChangePassword and CheckPassword restore the layer from m_password.
            m_password = password;
        }

        /// <summary>
        /// Keeps the caller's array; Save later zeroes it in place, so the caller's buffer is wiped
        /// after saving.
        /// </summary>
        public void SetData(byte[] data, int len)
        {
            m_data = data;
            m_header.realdatasize = len;
        }

        public byte[] GetData()
        {
            return m_data;
        }

        public int GetRealDataSize()
        {
            return m_header.realdatasize;
        }

        /// <summary>
        /// Reads the header only, which sets the KDF, salt, IV, MAC and payload size without
        /// reading the ciphertext.
        /// </summary>
        public void Prefetch(Stream stream, long size)
        {
            ReadHeader(stream, size);
        }

        /// <summary>
        /// Header-only read of the bound store under the mutex; it returns 0 whether or not a store
        /// exists.
        /// </summary>
        public int Prefetch()
        {
            if ((m_store != null) && m_store.Exists)
            {
                try
                {
                    m_mutex.WaitOne();
                    using (Stream stream = m_store.OpenRead(out long size))
                    {
                        Prefetch(stream, size);
                    }
                }
                finally
                {
                    m_mutex.ReleaseMutex();
                }
            }

            return 0;
        }

        /// <summary>
        /// Gives the header and layer the same new IV; encryption state is reset so the next
        /// Encrypt uses it.
        /// </summary>
        public void RegenerateIV()
        {
            m_el.GenerateIV();
            m_header.iv = m_el.GetIV();
            m_el.ResetEncryption();
        }


        /// <summary>
        /// Returns 711 if the remembered password fails the MAC check against the stored file.
        /// Otherwise it makes sure plaintext is loaded, resets the layer, applies the new password
        /// with the layer's post-Reset IV and the existing salt, and re-encrypts through Save,
        /// which needs a writable bound store.
        /// </summary>
        public int ChangePassword(byte[] newpassword)
        {
            // realdatasize is non-zero while m_data holds plaintext. It is taken here because
            // CheckPassword reads the header again, which sets it back to zero.
            bool dataloaded = m_data != null && m_header.realdatasize != 0;
            // m_password must be set here, since its Length is read without a null check.
            if (m_data != null)
            {
                m_el.Reset();
                m_el.SetIV(m_header.iv);
                m_el.SetSalt(m_header.salt);
                m_el.SetPassword(m_password, m_password.Length);
            }

            // Check if m_password is set and correct
            if (!CheckPassword())
            {
                return 711; // did not decrypt containers file properly, old password probably incorrectly set
            }

            // After an earlier Save the plaintext array is zeroed and realdatasize is 0, so the
            // data is decrypted again from the store before re-encrypting.
            if (!dataloaded)
            {
                Open();
            }

            m_el.Reset();
            // Takes whatever IV the layer holds after Reset as the header IV, so the file is
            // written with that IV instead of the previous one.
            m_header.iv = m_el.GetIV();
            m_el.SetSalt(m_header.salt);
            // The byte[] overload also replaces m_password, so later checks use the new password.
            SetPassword(newpassword);

            Save();

            return 0;
        }

        /// <summary>
        /// Reads the whole ciphertext but only verifies its MAC. It then rebuilds the layer from
        /// the header and m_password, so m_password must be non-null, and later Open or Save calls
        /// start from a fresh layer.
        /// </summary>
        public bool CheckPassword(Stream stream, long size)
        {
            ReadHeader(stream, size);
            ReadData(stream);

            m_el.DerivePassword(true);

            bool result = m_el.VerifyMAC(m_crypt, m_paddedsize); // doesnt decrypt the entire data
            if (!result)
            {
                // Invalidation happens before the reset below, so a failed check does not leave a
                // usable derived key behind.
                m_el.InvalidateDerivedKey(); // keep a wrong device-/2FA-derived key from being cached
            }

            // Reset wipes the layer state that DerivePassword set up, which is why IV, salt and
            // password are re-applied in that order.
            m_el.ResetEncryption();
            m_el.Reset();
            m_el.SetIV(m_header.iv);
            m_el.SetSalt(m_header.salt);
            m_el.SetPassword(m_password, m_password.Length);

            return result;
        }

        /// <summary>
        /// Returns false when no store is bound, the store does not exist, or the file disappears
        /// between the Exists check and OpenRead; other exceptions propagate after the mutex is
        /// released.
        /// </summary>
        public bool CheckPassword()
        {
            bool retValue = false;

            try
            {
                m_mutex.WaitOne();

                if (m_store == null || !m_store.Exists)
                {
                    return false;
                }

                using (Stream stream = m_store.OpenRead(out long size))
                {
                    retValue = CheckPassword(stream, size);
                }
            }
            catch (FileNotFoundException ex)
            {
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
            return retValue;
        }


        /// <summary>
        /// realdatasize becomes the decrypted length, or 0 when Decrypt returns null, which the
        /// derived-key path of Open() treats as failure.
        /// </summary>
        public void Open(Stream stream, long size)
        {
            ReadHeader(stream, size);
            ReadData(stream);
            m_data = m_el.Decrypt(m_crypt, m_paddedsize);
            m_header.realdatasize = m_data != null ? m_data.Length : 0;
        }


        /// <summary>
        /// Returns 0 on success, 2 when there is no bound or existing store, and 3 when the
        /// password check fails or a derived key does not decrypt.
        /// </summary>
        public int Open()
        {
            if (m_store == null || !m_store.Exists)
            {
                return 2;
            }

            // A derived key (key device or second factor) has no password to
            // check up front; opening fails if the data does not decrypt.
            if (m_el.HasDerivedKey())
            {
                // This path does not run CheckPassword, so a wrong derived key shows up only as a
                // null result from Decrypt.
                try
                {
                    m_mutex.WaitOne();
                    using (Stream stream = m_store.OpenRead(out long sz))
                    {
                        Open(stream, sz);
                    }
                }
                finally
                {
                    m_mutex.ReleaseMutex();
                }

                if (m_data == null)
                {
                    m_el.InvalidateDerivedKey(); // keep a wrong device-/2FA-derived key from being cached
                    return 3;
                }
                return 0;
            }

            // CheckPassword takes and releases the mutex itself, so the file is opened a second
            // time below for the actual decryption.
            if (!CheckPassword())
            {
                return 3;
            }

            try
            {
                m_mutex.WaitOne();

                using (Stream stream = m_store.OpenRead(out long size))
                {
                    Open(stream, size);
                }
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
            return 0;
        }

        /// <summary>
        /// Writes header and ciphertext to the given stream without taking the mutex. m_data must
        /// be non-null; on encryption failure it returns -1 before anything is written.
        /// </summary>
        public int Save(Stream fs)
        {
            // Zeroed before WriteHeader, so the data-size field in the file is 0.
            m_header.realdatasize = 0;

            // Same rule as GetPaddedSizeAES: 100 plaintext bytes give 12 padding bytes and
            // m_paddedsize 112.
            int NumberOfPaddingBytes = 16 - m_data.Length % 16;
            m_paddedsize = m_data.Length + NumberOfPaddingBytes;

            m_crypt = m_el.Encrypt(m_data, m_data.Length);
            if (m_crypt != null)
            {
                // The verifier written to the header is the MAC of this encryption, which
                // CheckPassword later compares against.
                m_header.verifier = m_el.GetMAC();
            }
            else
            {
                return -1;
            }

            // After this the plaintext is gone from memory; realdatasize is already 0, so
            // ChangePassword sees no loaded data.
            Array.Clear(m_data, 0, m_data.Length);

            WriteHeader(fs);
            WriteData(fs);

            return 0;
        }

        /// <summary>
        /// Throws when no store is bound or the store is read-only; otherwise it writes under the
        /// mutex and returns Save(fs)'s code.
        /// </summary>
        public int Save()
        {
            if (m_store == null)
            {
                throw new InvalidOperationException("EncryptedContainer.Save: no storage bound (call Bind first)");
            }
            if (m_store.IsReadOnly)
            {
                throw new InvalidOperationException("EncryptedContainer.Save: storage is read-only: " + m_store.DisplayLocation);
            }

            int retval = 0;
            try
            {
                m_mutex.WaitOne();
                // A file-based store may hand out an atomic write stream that is
                // abandoned when saving fails.
                using (Stream fs = m_store.OpenWrite())
                {
                    // Null for stores whose write stream is not this type, and then the Abandon
                    // calls below do nothing.
                    var atomic = fs as FileContainerStore.AtomicWriteStream;
                    try
                    {
                        retval = Save(fs);
                    }
                    catch
                    {
                        atomic?.Abandon();
                        throw;
                    }

                    // A -1 result from Save(fs) abandons the atomic stream the same way an
                    // exception does.
                    if (retval != 0)
                    {
                        atomic?.Abandon();
                    }
                }
            }
            finally
            {
                m_mutex.ReleaseMutex();
            }
            return retval;
        }
        

        /// <summary>
        /// Save runs first and can throw for a missing or read-only store, in which case Clear and
        /// ClearDerivedKey are not reached.
        /// </summary>
        public int Close()
        {
            int rvalue = Save();

            // Clear zeroes the plaintext, but m_password is not cleared.
            Clear();

            // Drop any cached device-/2FA-derived key held by the layer.
            m_el.ClearDerivedKey();

            return rvalue;
        }

        /// <summary>
        /// Encrypts and decrypts the text as a round-trip test.
        /// </summary>
        /// <param name="text"></param>
        public string Test_Cipher( string text )
        {
            // very simple test cipher that is used internally only
            string provisionalpin = "ruckedigu";
            // A layer of its own, so the container's password, salt and IV stay untouched.
            EncryptionLayer el = new EncryptionLayer();

            el.Init();

            // Init produces the salt and IV captured below, so decryption can be given the same
            // values again.
            el.SetPassword(provisionalpin, provisionalpin.Length);

            byte[] saltvalue = el.GetSalt();
            byte[] ivvalue = el.GetIV(); 
            byte[] data = Encoding.UTF8.GetBytes(text);
            int datasize = data.Length;

            // ############################
            // ## Encryption
            // ############################
            int PaddedSize = GetPaddedSizeAES(data.Length);
            // Encrypt is given the unpadded length; decryption below uses the padded length, for
            // example 16 for a 5-byte text.
            byte[] enc_data = el.Encrypt(data, datasize);
            byte[] macverifier = el.GetMAC();

            // Provide salt, iv, mac as well as password again.
            el.SetSalt(saltvalue);
            el.SetIV(ivvalue);
            el.SetPassword(provisionalpin, provisionalpin.Length);
            // The MAC from encryption is handed back so Decrypt can check it, as ReadHeader does
            // with the stored verifier.
            el.SetMAC(macverifier);

            // ############################
            // ## Decryption
            // ############################
            byte[] decrypted_data = el.Decrypt(enc_data, PaddedSize);

            // Decrypt's result is passed to GetString without a null check, so a failed round trip
            // throws instead of returning text.
            return Encoding.UTF8.GetString(decrypted_data);
        }


        // coarse serialisation of all container IO
        private readonly static Mutex m_mutex = new Mutex();
    }

    /// <summary>
    /// One failed entry and its cause; Reason and ToString depend on Error always being non-null.
    /// </summary>
    public class EntryLoadFailure
    {
        public string EntryId { get; private set; }
        public Exception Error { get; private set; }
        public EntryLoadFailure(string entryId, Exception error)
        {
            EntryId = entryId;
            // A null error gets a generic exception, so Reason has a message to return.
            Error = error ?? new Exception("entry could not be loaded");
        }
        public string Reason
        {
            get { return Error.Message; }
        }
        public override string ToString()
        {
            return EntryId + ": " + Reason;
        }
    }

    /// <summary>
    /// Result of loading a set of entries: TotalCount and LoadedCount are set by the loader, and
    /// failures are collected through AddFailure.
    /// </summary>
    public class OpenEntriesReport
    {
        private readonly List<EntryLoadFailure> m_failures = new List<EntryLoadFailure>();

        public IReadOnlyList<EntryLoadFailure> Failures
        {
            get { return m_failures; }
        }
        /// <summary>
        /// Internal setters, so only code in this assembly fills in the counts; FailedCount is
        /// derived from the failure list instead.
        /// </summary>
        public int TotalCount { get; internal set; }
        public int LoadedCount { get; internal set; }
        public int FailedCount
        {
            get { return m_failures.Count; }
        }
        public bool IsPartial
        {
            get { return m_failures.Count > 0; }
        }
        /// <summary>
        /// Loaded plus failed; it matches TotalCount only once every entry has been attempted.
        /// </summary>
        public int CompletedCount
        {
            get { return LoadedCount + m_failures.Count; }
        }
        public Exception InfoCacheError { get; internal set; }
        public bool UsedDerivedKeyAsEntryKey { get; internal set; }
        internal void AddFailure(string entryId, Exception error)
        {
            m_failures.Add(new EntryLoadFailure(entryId, error));
        }
        /// <summary>
        /// Case-insensitive match on the entry id, returning the first matching failure's reason;
        /// null or empty ids and unknown ids give null.
        /// </summary>
        public string GetFailureReason(string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return null;
            }
            foreach (EntryLoadFailure f in m_failures)
            {
                if (string.Equals(f.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
                {
                    return f.Reason;
                }
            }
            return null;
        }

        /// <summary>
        /// Ids come back in the order the failures were added, duplicates included.
        /// </summary>
        public IList<string> GetFailedEntryIds()
        {
            List<string> ids = new List<string>(m_failures.Count);
            foreach (EntryLoadFailure f in m_failures)
            {
                ids.Add(f.EntryId);
            }
            return ids;
        }
        public string GetSummary()
        {
            // With TotalCount 10 and 2 failures this reads "2 of 10 entries could not be loaded";
            // with no failures and 10 loaded, "10 of 10 entries loaded".
            string summary = IsPartial ? FailedCount + " of " + TotalCount + " entries could not be loaded" : LoadedCount + " of " + TotalCount + " entries loaded";
            if (InfoCacheError != null)
            {
                summary += "; info cache failed";
            }
            return summary;
        }
        /// <summary>
        /// The summary line followed by one indented line per failure, then optional lines for the
        /// info cache error and the derived-key note.
        /// </summary>
        public string GetDetails()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(GetSummary());
            foreach (EntryLoadFailure f in m_failures)
            {
                sb.Append(Environment.NewLine).Append("  ").Append(f.ToString());
            }
            if (InfoCacheError != null)
            {
                sb.Append(Environment.NewLine).Append("  info cache: ").Append(InfoCacheError.Message);
            }
            if (UsedDerivedKeyAsEntryKey)
            {
                sb.Append(Environment.NewLine).Append("  header has no 'entrykey' - entries opened with the derived header key");
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
