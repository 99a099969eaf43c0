/*
 * Exercises the keychain and encrypted-container layers end to end against real files in a
 * per-test temporary folder, which Dispose deletes. The helpers keep one path layout: Create
 * builds a keychain in m_dir/name, HeaderPath points at name.spm inside it, and Open reloads that
 * header with a password, asserts the result code and, on success, also loads the entries. The
 * container helpers write one EncryptedContainer file keyed by raw bytes and return its bytes, so
 * tests can flip or cut bytes and reopen it to read the result code. No test depends on another,
 * because each builds its own keychain or container.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Quatetec.Encryption;
using Xunit;

namespace Quatetec.Tests
{
    public class EncryptionTests : IDisposable
    {
        private const string PW = "correct horse";
        /// <summary>
        /// xUnit builds a new class instance for each test, so this initializer gives every test
        /// its own folder; e.g. "qt-enc-" plus 32 hex digits under the temp path.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "qt-enc-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Some tests never write to disk, so the folder may not exist; without this check
            // Directory.Delete would throw from Dispose.
            if (Directory.Exists(m_dir))
                Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// For "Vault" this gives m_dir/Vault/Vault.spm, which matches the folder Create passes to
        /// CreateNew, so reopened headers are found where they were written.
        /// </summary>
        private string HeaderPath(string name = "Vault") => Path.Combine(m_dir, name, name + ".spm");

        private Keychain Create(string name = "Vault")
        {
            Keychain kc = new Keychain();
            kc.CreateNew(Path.Combine(m_dir, name), name, PW);
            return kc;
        }

        /// <summary>
        /// The calls run in the order file, password, header, entries; when a failure code is
        /// expected, the entries are never loaded and the caller gets back a keychain with only a
        /// header attempt behind it.
        /// </summary>
        private static Keychain Open(string headerPath, string password, ResultCode expected = ResultCode.RESULT_SUCCESS)
        {
            Keychain kc = KeychainFileExtensions.FromFile(headerPath);
            kc.SetPassword(password);
            Assert.Equal(expected, kc.OpenHeader());
            if (expected == ResultCode.RESULT_SUCCESS)
                Assert.False(kc.OpenEntries().IsPartial);
            return kc;
        }

        /// <summary>
        /// data alternates key and value, e.g. ("username","ann","password","s3cret") makes two
        /// SetData calls; an odd count throws on data[i + 1]. The entry is attached before Save so
        /// that it is written into kc.
        /// </summary>
        private static GenericEntry Add(Keychain kc, int type, string title, params string[] data)
        {
            GenericEntry e = new GenericEntry(type) { Title = title };
            for (int i = 0; i < data.Length; i += 2)
                e.SetData(data[i], data[i + 1]);
            kc.AttachEntry(e);
            Assert.True(e.Save(true, false));
            return e;
        }

        private string Fingerprint()
        {
            using (FileStream s = File.OpenRead(HeaderPath()))
                return Keychain.GetGenerationFingerprint(s);
        }

        // An entry-cost container (PBKDF2, 50 rounds) written through EncryptedContainer.
        private byte[] SaveContainer(string path, byte[] key)
        {
            // SaveContainer may be a test's first write, and FileContainerStore writes straight
            // into m_dir, so the folder has to exist first.
            Directory.CreateDirectory(m_dir);
            EncryptedContainer ec = new EncryptedContainer();
            ec.Bind(new FileContainerStore(path));
            ec.Rounds = 50;
            ec.SetPassword(key, false);
            // The payload is 40 zero bytes, and the length is passed separately from the array.
            ec.SetData(new byte[40], 40);
            Assert.Equal(0, ec.Save());
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Returns the raw Open code instead of asserting, so callers can expect 0 for a good file
        /// or 3 for a failed MAC check.
        /// </summary>
        private static int OpenContainer(string path, byte[] key)
        {
            EncryptedContainer ec = new EncryptedContainer();
            ec.Bind(new FileContainerStore(path));
            ec.SetPassword(key, false);
            return ec.Open();
        }

        [Fact]
        public void CreateNew_AddEntry_Reopen_ReadsAllBack_WrongPasswordFails()
        {
            Keychain kc = Create();
            GenericEntry e = Add(kc, 5, "Mail", "username", "ann", "password", "s3cret");
            // The user data and the attachment are added after the first save, so the second Save
            // must also persist these later changes.
            e.SetUserData("PIN", "1234");
            e.Attach(Encoding.UTF8.GetBytes("hello"), "note.txt");
            Assert.True(e.Save(false, false));
            kc.Close();

            // A fresh keychain built from the file proves the data came from disk and not from
            // kc's memory.
            GenericEntry r = Open(HeaderPath(), PW).GetEntry("Mail");
            Assert.Equal("s3cret", r.GetData("password", null));
            Assert.Equal("1234", r.GetUserData()["PIN"]);
            Assert.Equal("hello", Encoding.UTF8.GetString(r.OpenAttachment()));

            // The header bytes are kept so the test can prove that a failed open followed by Close
            // leaves the file byte for byte unchanged.
            byte[] header = File.ReadAllBytes(HeaderPath());
            Keychain wrong = Open(HeaderPath(), "wrong", ResultCode.RESULT_PASSWORD_WRONG);
            wrong.Close(); // nothing loaded: closes without error and writes nothing
            Assert.Null(wrong.LastActionError);
            Assert.Equal(header, File.ReadAllBytes(HeaderPath()));
        }

        [Fact]
        public void ChangePassword_RegenerateSalt_EntriesStay_FingerprintFollowsSalt()
        {
            Keychain kc = Create();
            Add(kc, 10, "Note", "note", "text");
            string fingerprint = Fingerprint();
            // A password change keeps the generation fingerprint, while a new salt replaces it;
            // the fingerprint is a 16-character string either way.
            Assert.Equal(ResultCode.RESULT_SUCCESS, kc.ChangePassword("second"));
            Assert.Equal(fingerprint, Fingerprint());
            Assert.Equal(ResultCode.RESULT_SUCCESS, kc.RegenerateSalt("second"));
            Assert.NotEqual(fingerprint, Fingerprint());
            Assert.Equal(16, Fingerprint().Length);
            kc.Close();

            // After both changes the original password is refused, and the entry written before
            // them still decrypts with the new one.
            Open(HeaderPath(), PW, ResultCode.RESULT_PASSWORD_WRONG);
            Assert.Equal("text", Open(HeaderPath(), "second").GetEntry("Note").GetData("note", null));
        }

        [Fact]
        public void Argon2idHeader_SavesAndReopens_WithItsStoredCost()
        {
            Create().Close();
            byte[] file = File.ReadAllBytes(HeaderPath());
            // The header keeps its own cost parameters at offsets 16 to 19, so opening reads them
            // from the file and not from fixed defaults.
            Assert.Equal(new byte[] { 1, 16, 2, (byte)'a' }, file.Skip(16).Take(4).ToArray()); // p, log2 m, t
            file[18] = 1; // t_cost 2 -> 1 derives another key
            File.WriteAllBytes(HeaderPath(), file);
            // Only byte 18 differs from the saved file, so the wrong-password result comes from
            // the key derived with the changed cost; writing 2 back makes the same password open
            // it again.
            Open(HeaderPath(), PW, ResultCode.RESULT_PASSWORD_WRONG);
            file[18] = 2;
            File.WriteAllBytes(HeaderPath(), file);
            Open(HeaderPath(), PW);
        }

        [Fact]
        public void Open_WithDerivedKey_TwoFactorPassword_KeyDevicePassword()
        {
            Keychain kc = Create();
            Keychain byKey = KeychainFileExtensions.FromFile(HeaderPath());
            // A key taken from an opened keychain opens the header without any password, and a
            // different 32-byte key is refused with the same wrong-password code.
            byKey.SetDerivedKey(kc.GetDerivedKey());
            Assert.Equal(ResultCode.RESULT_SUCCESS, byKey.OpenHeader());
            byKey.SetDerivedKey(new byte[32]);
            Assert.Equal(ResultCode.RESULT_PASSWORD_WRONG, byKey.OpenHeader());

            byte[] pw = Encoding.UTF8.GetBytes(PW);
            // The stored password becomes the 2FA form of PW, turned into a string through UTF-8,
            // and the flag is saved in the header so a later reader can tell how to build the
            // password.
            Assert.Equal(ResultCode.RESULT_SUCCESS, kc.ChangePassword(Encoding.UTF8.GetString(kc.Build2FAEncryptionPassword(pw))));
            kc.SetTwoFactorPassword(true);
            Assert.True(kc.SaveHeader());
            Keychain twoFactor = KeychainFileExtensions.FromFile(HeaderPath());
            // Prefetch lets Is2FA report the flag before any password is set; the plain PW no
            // longer opens the header.
            twoFactor.Prefetch();
            Assert.True(twoFactor.Is2FA());
            twoFactor.SetPassword(twoFactor.Build2FAEncryptionPassword(pw));
            Assert.Equal(ResultCode.RESULT_SUCCESS, twoFactor.OpenHeader());
            Open(HeaderPath(), PW, ResultCode.RESULT_PASSWORD_WRONG);

            // A key device supplies the pre-key; the password opens it through the key device derivation.
            kc.SetKeydeviceGUID(Guid.NewGuid().ToByteArray());
            kc.SetKeyDevicePassword(true);
            Assert.True(kc.SaveHeader());
            // The pre-key is derived from PW with the header's own salt and saved, after which the
            // plain PW opens the header again and the flag reads back as set.
            kc.SetHeaderPreKey(kc.Header._DerivePassword(pw, kc.Header.Salt, 0, true));
            Assert.True(kc.SaveHeader());
            Assert.True(Open(HeaderPath(), PW).HasKeyDevicePassword());
        }

        [Fact]
        public void DeleteEntry_ListAndFilterEntries()
        {
            Keychain kc = Create();
            GenericEntry mail = Add(kc, 5, "Mail", "category", "Private", "url", "mail.example.org");
            GenericEntry bank = Add(kc, 6, "Bank", "category", "Finance");
            // "Old" is added and deleted at once, so the reopened keychain counts only Mail and
            // Bank.
            kc.DeleteEntry(Add(kc, 5, "Old", "category", "Private"));
            mail.Attach(new byte[] { 1 }, "a.bin");
            // Both entries carry an attachment, but only Mail has this key set to "1", and it is
            // the only GUID CollectAttachmentGuidsToSync returns.
            mail.SetData("binaryfile_cloudsync", "1");
            bank.Attach(new byte[] { 2 }, "b.bin");
            Assert.True(mail.Save(false, false) && bank.Save(false, false));
            kc.Close();

            Keychain re = Open(HeaderPath(), PW);
            Assert.Equal(2, re.GetEntries().Count);
            Assert.Equal(new[] { "Mail" }, re.GetEntriesByType(5).Select(x => x.Title));
            Assert.Equal(new[] { "Bank" }, re.GetEntriesByCategory("Finance").Select(x => x.Title));
            // Type 0 with empty category and text returns both entries, here in title order Bank,
            // Mail.
            Assert.Equal(new[] { "Bank", "Mail" }, re.GetEntriesFiltered(0, "", "", true).Select(x => x.Title));
            // Type 5, category "Private" and the text "example.org", found inside Mail's url,
            // leave only Mail.
            Assert.Equal(new[] { "Mail" }, re.GetEntriesFiltered(5, "Private", "example.org").Select(x => x.Title));
            Assert.Equal(new[] { mail.Guid }, re.CollectAttachmentGuidsToSync());
        }

        [Fact]
        public void Export_ThenImportIntoAnotherKeychain()
        {
            Keychain src = Create("Src");
            GenericEntry e = Add(src, 5, "Mail", "password", "pw1");
            e.SetUserData("Q", "A");
            e.Attach(Encoding.UTF8.GetBytes("file"), "f.txt");
            Assert.True(e.Save(false, false));
            // The export goes to a zip holding the one attachment, and importing it into a second
            // keychain in the same m_dir writes one entry and one attachment.
            KeychainImportExportExtensions.ExportResult export = src.Export(m_dir);
            Assert.True(export.IsZip);
            Assert.Equal(1, export.AttachmentCount);

            Keychain dst = Create("Dst");
            KeychainImportExportExtensions.ImportResult import = dst.Import(export.OutputPath, false);
            Assert.Equal(1, import.EntriesWritten);
            Assert.Equal(1, import.AttachmentsWritten);
            dst.Close();
            // The reopen uses the Dst header, so the password, the user data and the attachment
            // content are all read back from the imported copy.
            GenericEntry r = Open(HeaderPath("Dst"), PW).GetEntry("Mail");
            Assert.Equal("pw1", r.GetData("password", null));
            Assert.Equal("A", r.GetUserData()["Q"]);
            Assert.Equal("file", Encoding.UTF8.GetString(r.OpenAttachment()));
        }

        [Fact]
        public void FindEntries_ByText_AndByDomain()
        {
            GenericEntry e = new GenericEntry(5) { Title = "Online Shop" };
            e.SetData("url", "https://www.shop.example.com/login");
            e.SetData("username", "ann");
            // Words split by spaces must all match ("bob" is missing in the second case), and a
            // comma starts an alternative with quotes keeping a phrase together, so the title
            // matches "online shop" even with null fields.
            Assert.True(e.Matches("shop ann", new[] { "username" }));
            Assert.False(e.Matches("shop bob", new[] { "username" }));
            Assert.True(e.Matches("bob,\"online shop\"", null));
            // A sibling subdomain of the stored host matches, as does the reversed form when the
            // second argument is true, but other.example.com does not match, so sharing
            // example.com is not enough.
            Assert.True(e.MatchesDomain("https://login.shop.example.com"));
            Assert.True(e.MatchesDomain("com.example.shop", true));
            Assert.False(e.MatchesDomain("other.example.com"));
        }

        [Fact]
        public void TamperedCiphertextOrIv_FailsMac()
        {
            string path = Path.Combine(m_dir, "c.bin");
            byte[] key = Encoding.UTF8.GetBytes("entry key");
            byte[] good = SaveContainer(path, key);
            Assert.Equal(0, OpenContainer(path, key));
            // Each pass starts again from a clone of good, so exactly one bit differs from the
            // saved file, and both spots give code 3.
            foreach (int offset in new[] { 150, 60 }) // in the ciphertext, in the IV
            {
                byte[] bad = (byte[])good.Clone();
                bad[offset] ^= 1;
                File.WriteAllBytes(path, bad);
                Assert.Equal(3, OpenContainer(path, key));
            }
        }

        [Fact]
        public void ChangePassword_KeepsEditedData_AfterStringPasswordOpen()
        {
            string path = Path.Combine(m_dir, "c.bin");
            // The file is saved with the UTF-8 bytes of PW but opened with the string overload, so
            // the two must derive the same key.
            SaveContainer(path, Encoding.UTF8.GetBytes(PW));
            EncryptedContainer ec = new EncryptedContainer();
            ec.Bind(new FileContainerStore(path));
            ec.SetPassword(PW);
            Assert.Equal(0, ec.Open());
            ec.SetData(new byte[] { 7 }, 1);
            // ChangePassword writes the data edited after Open, so the reopen reads { 7 } and not
            // the original 40 zero bytes.
            Assert.Equal(0, ec.ChangePassword(Encoding.UTF8.GetBytes("second")));

            EncryptedContainer re = new EncryptedContainer();
            re.Bind(new FileContainerStore(path));
            re.SetPassword("second");
            Assert.Equal(0, re.Open());
            Assert.Equal(new byte[] { 7 }, re.GetData());
        }

        [Fact]
        public void ContainerSanityCheck_AcceptsOnlyWholeEc04()
        {
            string path = Path.Combine(m_dir, "c.spe");
            byte[] good = SaveContainer(path, new byte[] { 1, 2, 3 });
            // Check writes only the first length bytes of content over the same path, so each call
            // tests a cut or edited copy of one good file.
            ContainerSanityResult Check(byte[] content, int length)
            {
                File.WriteAllBytes(path, content.Take(length).ToArray());
                return ContainerSanityCheck.CheckFile(path);
            }
            Assert.True(Check(good, good.Length).IsValid);
            Assert.False(Check(good, good.Length - 1).IsValid);
            // A file cut to 100 bytes still reports its magic, while 3 bytes are too few to hold
            // four characters, and a missing file also gives a null magic rather than an
            // exception.
            Assert.Equal("EC04", Check(good, 100).Magic);
            Assert.Null(Check(good, 3).Magic);

            byte[] ec03 = (byte[])good.Clone();
            // Changing the fourth byte turns the magic into "EC03", which is flagged as legacy and
            // rejected with a reason.
            ec03[3] = (byte)'3';
            ContainerSanityResult legacy = Check(ec03, ec03.Length);
            Assert.True(legacy.IsLegacyFormat && !legacy.IsValid && legacy.Magic == "EC03" && legacy.Reason != null);

            byte[] noRounds = (byte[])good.Clone();
            // Zeroing bytes 16 to 19 of an otherwise whole file makes it invalid.
            Array.Clear(noRounds, 16, 4);
            Assert.False(Check(noRounds, noRounds.Length).IsValid);
            Assert.Null(ContainerSanityCheck.CheckFile(path + ".missing").Magic);
        }

        [Fact]
        public void EntryAndAttachmentFileNames_ParseOnlyForTheirKeychain()
        {
            string id = Guid.NewGuid().ToString();
            string entry = FileKeychainStorage.EntryFileName("Work", id);
            Assert.True(FileKeychainStorage.TryParseEntryId(entry, "Work", out string parsed) && parsed == id);
            string attachmentPath = Path.Combine(m_dir, FileKeychainStorage.AttachmentFileName("Work", id));
            Assert.True(FileKeychainStorage.TryParseAttachmentId(attachmentPath, "Work", out parsed) && parsed == id);
            // The names are matched exactly: an entry of the "Work_Old" keychain, a name with an
            // extra character and a non-GUID id are all refused for "Work", and an entry file name
            // is not taken for an attachment.
            Assert.False(FileKeychainStorage.IsEntryFileName(FileKeychainStorage.EntryFileName("Work_Old", id), "Work"));
            Assert.False(FileKeychainStorage.IsEntryFileName(entry + "x", "Work"));
            Assert.False(FileKeychainStorage.IsEntryFileName("Work_notaguid.spe", "Work"));
            Assert.False(FileKeychainStorage.IsAttachmentFileName(entry, "Work"));

            // Nothing exists under m_dir/Work, so FromFile takes the name and the folder, with its
            // trailing separator, from the path alone.
            Keychain kc = KeychainFileExtensions.FromFile(Path.Combine(m_dir, "Work", "Work.spm"));
            Assert.Equal("Work", kc.Name);
            Assert.Equal(Path.Combine(m_dir, "Work") + Path.DirectorySeparatorChar, kc.GetDirectoryPath());
        }
    }
}
