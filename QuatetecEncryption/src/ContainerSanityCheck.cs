using System;
using System.IO;
using System.Text;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Outcome of ContainerSanityCheck.CheckFile.
    /// </summary>
    public class ContainerSanityResult
    {
        internal ContainerSanityResult(string magic, bool isLegacyFormat, string reason)
        {
            Magic = magic;
            IsLegacyFormat = isLegacyFormat;
            Reason = reason;
        }

        /// <summary>
        /// An EC04 container whose header and payload size are consistent.
        /// </summary>
        public bool IsValid { get { return Reason == null; } }

        /// <summary>
        /// EC01 to EC03: an older format this build does not open.
        /// </summary>
        public bool IsLegacyFormat { get; private set; }

        /// <summary>
        /// The first four bytes as text, null when the file could not be read that far.
        /// </summary>
        public string Magic { get; private set; }

        /// <summary>
        /// Why the file is rejected, null when it is valid.
        /// </summary>
        public string Reason { get; private set; }
    }

    /// <summary>
    /// Checks by content alone (the file may be a download temp file) whether a file is a usable
    /// container, without a password.
    /// </summary>
    public static class ContainerSanityCheck
    {
        private const int HEADER_SIZE = 132;

        public static ContainerSanityResult CheckFile(string filePath)
        {
            byte[] header = new byte[HEADER_SIZE];
            int read = 0;
            long length;
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    length = fs.Length;
                    int n;
                    while (read < header.Length && (n = fs.Read(header, read, header.Length - read)) > 0)
                        read += n;
                }
            }
            catch (Exception x)
            {
                return new ContainerSanityResult(null, false, "The file cannot be read: " + x.Message);
            }
            if (read < 4)
                return new ContainerSanityResult(null, false, "The file is too short for a container.");

            string magic = Encoding.ASCII.GetString(header, 0, 4);
            if (magic == "EC01" || magic == "EC02" || magic == "EC03")
                return new ContainerSanityResult(magic, true, "The container has the old format " + magic + ".");
            if (magic != "EC04")
                return new ContainerSanityResult(magic, false, "The file is not a known container format.");
            // The payload is AES with PKCS#7 padding: at least one 16-byte block, whole blocks only.
            if (length < HEADER_SIZE + 16 || (length - HEADER_SIZE) % 16 != 0 || BitConverter.ToInt32(header, 8) != HEADER_SIZE)
                return new ContainerSanityResult(magic, false, "The container is truncated or its size does not fit its header.");

            bool kdfValid;
            if (header[19] == (byte)'a')
            {
                // Argon2id [parallelism, log2 memory KiB, t_cost]: memory must hold 8 KiB per lane.
                int p = header[16], m = header[17], t = header[18];
                kdfValid = t >= 1 && p >= 1 && m <= 30 && (1 << m) >= 8 * p;
            }
            else
            {
                kdfValid = BitConverter.ToInt32(header, 16) > 0;
            }
            return new ContainerSanityResult(magic, false, kdfValid ? null : "The key derivation settings of the container are invalid.");
        }
    }
}
