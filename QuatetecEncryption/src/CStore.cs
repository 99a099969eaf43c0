namespace Quatetec.Interop
{
    /// <summary>
    /// Container store declarations. Holds the on-disk header layout that EncryptedContainer reads
    /// and writes field by field; the crypto itself is done by the managed EncryptionLayer.
    /// </summary>
    public static class CStore
    {
        /// <summary>
        /// The 132-byte container header: magic[4] flags headersize realdatasize rounds-or-argon2[4]
        /// salt[32] iv[32] verifier[32] keydeviceguid[16], integers little-endian.
        /// </summary>
        public struct ENCRYPTED_CONTAINER_HEADER
        {
            public byte[] magic;            // "EC01".."EC04"
            public int flags;               // bit 1: key device password, bit 2: two-factor password
            public int headersize;          // always 132
            public int realdatasize;        // written as 0, the plaintext length comes from the padding; in memory the size of the plaintext held, 0 while none is
            public int rounds;              // PBKDF2 iteration count, 0 for Argon2id
            public byte[] salt;             // 32 bytes
            public byte[] iv;               // 32 bytes, AES uses the first 16
            public byte[] verifier;         // 32-byte MAC of the payload
            public byte[] keydeviceguid;    // 16 bytes
            public byte[] argon2id_params;  // { parallelism, log2 memory KiB, t_cost, 'a' } or null for PBKDF2
        }
    }
}
