/*
 * Builds a sample keychain on disk. When a backup folder is given, it also writes a journal that
 * makes the entries look as if they had been edited over the last 90 days. Create makes the
 * keychain folder and checks that the header file exists. It then either writes up to
 * MAX_ENTRY_COUNT bulk entries at a single time, or creates a fixed set of entries followed by a
 * scripted series of edits, deletions, attachment and user data changes and a password change
 * round trip. Local functions share the keychain, the optional journal, one seeded random
 * generator and two counters: live counts entries currently present, and versions counts journal
 * records that were accepted. Every step saves the entry first and then reports its path, content
 * hash and a back-dated timestamp to the journal. Once entry creation starts, a finally block
 * closes the keychain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Quatetec.AppBase;
using Quatetec.Encryption;
using Quatetec.Util;

namespace Quatetec
{
    /// <summary>
    /// Creates a demo keychain in a given folder, with sample entries of all types.
    /// If a backup folder is given, matching backup journal records are written, so that the version history spans the last 90 days.
    /// Deterministic (fixed Random seed).
    /// </summary>
    public static class DemoKeychainGenerator
    {
        /// <summary>
        /// Creates the demo keychain at <paramref name="keychainsRoot"/>\<see cref="Options.KeychainName"/> and closes it afterwards.
        /// </summary>
        /// <param name="keychainsRoot">parent folder of the keychain folders</param>
        /// <param name="backupRoot">backup folder for the journal; null or empty for no history</param>
        /// <param name="options">optional additions; may be null</param>
        /// <returns>a status message; null if the keychain folder exists already or no header was written</returns>
        public static string Create(string keychainsRoot, string backupRoot, Options options)
        {
            // A null options object behaves like all defaults: no optional additions, the default
            // name and password, and the history variant because EntryCount defaults to -1.
            options ??= new Options();
            // An empty KeychainName falls back to the default as well, not only null, so the
            // folder name is never empty.
            string name = string.IsNullOrEmpty(options.KeychainName) ? KEYCHAIN_NAME : options.KeychainName;
            string password = string.IsNullOrEmpty(options.Password) ? PASSWORD : options.Password;
            // The temporary password for the change-and-back step is derived from the chosen
            // password, e.g. "demo" gives "demo-old".
            string oldPw = password + "-old";
            string dir = Path.Combine(keychainsRoot, name);
            // An existing folder is never touched or merged into; the caller gets null and only a
            // warning is logged.
            if(Directory.Exists(dir))
            {
                AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, "keychain folder '" + dir + "' exists already");
                return null;
            }
            // From here on the folder exists on disk, so a second call with the same name stops at
            // the check above.
            Keychain kc = new Keychain();
            kc.CreateNew(dir, name, password);
            // without the header file the keychain folder is useless
            if(!File.Exists(Path.Combine(dir, FileKeychainStorage.HeaderFileName(name))))
            {
                // Returns without closing kc; the try/finally further down covers only the entry
                // creation steps.
                AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, "CreateNew wrote no header for '" + name + "'");
                return null;
            }
            // The journal is keyed by keychain name and is given the header path, which is why it
            // can only be built after CreateNew. A null journal turns every later j != null check
            // off, so no history is written and versions stays 0.
            KeychainBackupJournal j = (string.IsNullOrEmpty(backupRoot) ? null : new KeychainBackupJournal(backupRoot, name, Path.Combine(dir, FileKeychainStorage.HeaderFileName(name))));
            // The fixed seed makes every RandomPassword, PIN, card and username choice repeat
            // across runs, as long as the same calls happen in the same order. Adding or removing
            // a call shifts all values after it, and options such as WithWifi change the number of
            // draws. Timestamps still move with the current date.
            System.Random rnd = new System.Random(20260904); // deterministic
            // Counts only journal records whose Record… call returned true, so it reflects history
            // actually stored rather than steps attempted.
            int versions = 0;
            // Incremented by each Create and decremented by each DeleteAt; in the history variant
            // it ends at 23 created minus 2 deleted, that is 21.
            int live = 0;
            // Midnight UTC 90 days ago; At adds day and time offsets to it, so the latest step,
            // At(89, 19), lands at 19:00 UTC yesterday.
            DateTime baseDay = DateTime.UtcNow.Date.AddDays(-90); // 90 days before today (UTC)
            // Anything thrown inside propagates after Close, so the caller gets an exception
            // rather than a status message.
            try
            {
                // Any EntryCount of zero or more selects the bulk variant. Zero creates no
                // entries, but the header is still recorded when a journal exists.
                if(options.EntryCount >= 0)
                {
                    // bulk variant: many entries at one point in time, without history
                    DateTime today = At(0, 9);
                    // Oversized requests are cut, e.g. EntryCount 25000 creates 10000 entries.
                    CreateBulkEntries(Math.Min(options.EntryCount, MAX_ENTRY_COUNT), today);
                    // The bulk variant records just one header version, as a baseline at the same
                    // time as the entries.
                    if(j != null && j.RecordHeaderSaved(KeychainHeaderPath(), BackupOrigin.Baseline, HeaderChangeReason.Saved, today))
                        ++versions;
                }
                else
                {
                    // All initial entries share day 0 at 09:00 and the Baseline origin; later
                    // steps use their own At offsets.
                    DateTime day = At(0, 9);
                    // Entries kept in locals are the ones later steps modify, delete or attach to;
                    // entries created without a variable get no later history.
                    GenericEntry amazon = Create(SpmEntryType.Password, "Amazon", day, BackupOrigin.Baseline,
                        ("category", Cat("Shopping", null)),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(14)),
                        ("url", "https://www.amazon.de"));
                    // When TOTP is off or fails, OtpAuthToJsonForDemo returns null and Create
                    // skips that tuple, so the entry simply has no totp_account key.
                    GenericEntry github = Create(SpmEntryType.Password, "GitHub", day, BackupOrigin.Baseline,
                        ("category", Cat("Arbeit", "Entwicklung")),
                        ("username", "lhoffmann"),
                        ("password", RandomPassword(20)),
                        ("url", "https://github.com"),
                        ("totp_account", OtpAuthToJsonForDemo("GitHub", "lhoffmann", "JBSWY3DPEHPK3PXP")));
                    // "pinned" is stored as the string "1" like any other data value.
                    GenericEntry sparkasse = Create(SpmEntryType.Password, "Berliner Sparkasse Online-Banking", day, BackupOrigin.Baseline,
                        ("category", Cat("Finanzen", "Banking")),
                        ("pinned", "1"),
                        ("username", "1029384756"),
                        ("password", RandomPassword(12)),
                        ("url", "https://www.berliner-sparkasse.de"),
                        ("note", "Anmeldename = Legitimations-ID. pushTAN auf dem iPhone."));
                    GenericEntry gmx = Create(SpmEntryType.Password, "GMX Postfach", day, BackupOrigin.Baseline,
                        ("category", Cat("Kommunikation", null)),
                        ("pinned", "1"),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(16)),
                        ("url", "https://www.gmx.net"));
                    GenericEntry netflix = Create(SpmEntryType.Password, "Netflix", day, BackupOrigin.Baseline,
                        ("category", Cat("Streaming", null)),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(14)),
                        ("url", "https://www.netflix.com"));
                    GenericEntry spotify = Create(SpmEntryType.Password, "Spotify", day, BackupOrigin.Baseline,
                        ("category", Cat("Streaming", null)),
                        ("username", "lena.hoffmann"),
                        ("password", RandomPassword(14)),
                        ("url", "https://www.spotify.com"));
                    Create(SpmEntryType.Password, "PayPal", day, BackupOrigin.Baseline,
                        ("category", Cat("Finanzen", "Bezahldienste")),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(18)),
                        ("url", "https://www.paypal.com"),
                        ("totp_account", OtpAuthToJsonForDemo("PayPal", "lena.hoffmann@gmx.de", "KRSXG5CTMVRXEZLUKRSXG5CTMVRXEZLU")));
                    GenericEntry bahn = Create(SpmEntryType.Password, "Deutsche Bahn", day, BackupOrigin.Baseline,
                        ("category", Cat("Reisen", null)),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(12)),
                        ("url", "https://www.bahn.de"),
                        ("note", "BahnCard 25, gültig bis 03/27"));
                    GenericEntry kleinanzeigen = Create(SpmEntryType.Password, "Kleinanzeigen", day, BackupOrigin.Baseline,
                        ("category", Cat("Shopping", null)),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(12)),
                        ("url", "https://www.kleinanzeigen.de"));
                    GenericEntry linkedin = Create(SpmEntryType.Password, "LinkedIn", day, BackupOrigin.Baseline,
                        ("category", Cat("Arbeit", null)),
                        ("username", "l.hoffmann@work.example"),
                        ("password", RandomPassword(16)),
                        ("url", "https://www.linkedin.com"));
                    GenericEntry apple = Create(SpmEntryType.Password, "Apple Account", day, BackupOrigin.Baseline,
                        ("category", Cat("Kommunikation", "Konten")),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(16)),
                        ("url", "https://account.apple.com"));
                    Create(SpmEntryType.Password, "Google", day, BackupOrigin.Baseline,
                        ("category", Cat("Kommunikation", "Konten")),
                        ("pinned", "1"),
                        ("username", "lena.hoffmann.berlin@gmail.com"),
                        ("password", RandomPassword(16)),
                        ("url", "https://accounts.google.com"),
                        ("totp_account", OtpAuthToJsonForDemo("Google", "lena.hoffmann.berlin@gmail.com", "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ")));
                    GenericEntry telekom = Create(SpmEntryType.Password, "Telekom Kundencenter", day, BackupOrigin.Baseline,
                        ("category", Cat("Zuhause", "Verträge")),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(12)),
                        ("url", "https://www.telekom.de/kundencenter"),
                        ("note", "Kundennummer 0049 1234 5678"));
                    GenericEntry tk = Create(SpmEntryType.Password, "Techniker Krankenkasse", day, BackupOrigin.Baseline,
                        ("category", Cat("Behörden & Versicherungen", null)),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(14)),
                        ("url", "https://www.tk.de/meine-tk"));
                    GenericEntry elster = Create(SpmEntryType.Password, "ELSTER", day, BackupOrigin.Baseline,
                        ("category", Cat("Behörden & Versicherungen", "Steuer")),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(20)),
                        ("url", "https://www.elster.de"),
                        ("note", "Login mit Zertifikatsdatei + Passwort. Zertifikat läuft 11/2027 ab."));
                    GenericEntry visa = Create(SpmEntryType.CreditCard, "Visa · DKB", day, BackupOrigin.Baseline,
                        ("category", Cat("Finanzen", "Karten")),
                        ("card_holder", "Lena Hoffmann"),
                        ("card_number", "4111 1111 1111 1111"), // test Visa, no real card number
                        ("valid_thru", "09/28"),
                        ("card_verification_code", "123"));
                    GenericEntry giro = Create(SpmEntryType.BankAccount, "Girokonto DKB", day, BackupOrigin.Baseline,
                        ("category", Cat("Finanzen", "Banking")),
                        ("iban", "DE02 1203 0000 0000 2020 51"),
                        ("bic", "BYLADEM1001"),
                        ("banking_pin", RandomPassword(5)));
                    // Identity entries get no category tuple, unlike the other types here.
                    GenericEntry personal = Create(SpmEntryType.PersonalIdentity, "Lena privat", day, BackupOrigin.Baseline,
                        ("firstname", "Lena"),
                        ("name", "Hoffmann"),
                        ("street", "Kastanienallee"),
                        ("houseno", "12"),
                        ("zip", "10435"),
                        ("city", "Berlin"),
                        ("email", "lena.hoffmann@gmx.de"));
                    // Created as a note entry, so its only data is category and text; the change
                    // at day 78 replaces the whole note value.
                    GenericEntry tax = Create(SpmEntryType.Note, "Steuer 2025", day, BackupOrigin.Baseline,
                        ("category", Cat("Behörden & Versicherungen", "Steuer")),
                        ("note", "Belege bis 31.7. sammeln. Homeoffice-Pauschale 210 Tage. Handwerkerrechnung Bad (Lohnanteil 1.240 €)."));
                    // Holds either a Wi-Fi entry or a travel password entry, depending on
                    // WithWifi. The final step at day 89 branches on the same flag so that it
                    // changes the key that this entry actually has.
                    GenericEntry wifi = options.WithWifi ? Create(SpmEntryType.WiFi, "WLAN Zuhause", day, BackupOrigin.Baseline,
                        ("category", Cat("Zuhause", null)),
                        ("wifi_ssid", "Hoffmann-Home"),
                        ("wifi_password", RandomPassword(16)),
                        ("wifi_security", "WPA"))
                        : Create(SpmEntryType.Password, "Booking.com", day, BackupOrigin.Baseline,
                            ("category", Cat("Reisen", null)),
                            ("username", "lena.hoffmann@gmx.de"),
                            ("password", RandomPassword(14)),
                            ("url", "https://www.booking.com"));
                    // Created only so that it can be deleted at day 24, which exercises a deletion
                    // record in the journal.
                    GenericEntry abo = Create(SpmEntryType.Password, "Zeitungs-Abo (alt)", day, BackupOrigin.Baseline,
                        ("category", Cat("Shopping", null)),
                        ("username", "leser-4711"),
                        ("password", RandomPassword(10)),
                        ("url", "https://abo.tagesspiegel.de"));
                    // Deleted at day 70, so it appears in the journal history but not among the
                    // live entries.
                    GenericEntry dropbox = Create(SpmEntryType.Password, "Dropbox (alt)", day, BackupOrigin.Baseline,
                        ("category", Cat("Arbeit", null)),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(12)),
                        ("url", "https://www.dropbox.com"));

                    // history over the following days
                    ModifyAt(github, At(3, 11, 48), BackupOrigin.Cloud,
                        ("password", RandomPassword(24)));
                    // Adding a note key that the entry did not have before counts as a
                    // modification like any other SetData.
                    ModifyAt(amazon, At(6, 20, 15), BackupOrigin.Local,
                        ("note", "Prime bis 2027"));
                    ModifyAt(spotify, At(8, 22, 5), BackupOrigin.Cloud,
                        ("username", "lena.hoffmann@gmx.de"));
                    Create(SpmEntryType.Password, "Disney+", At(9, 21, 2), BackupOrigin.Cloud,
                        ("category", Cat("Streaming", null)),
                        ("username", "lena.hoffmann@gmx.de"),
                        ("password", RandomPassword(14)),
                        ("url", "https://www.disneyplus.com"));
                    ModifyAt(gmx, At(14, 8, 31), BackupOrigin.Local,
                        ("password", RandomPassword(18)));
                    // Skipped entirely when user data is off or no key mapper is set, so these
                    // three steps may add zero journal records.
                    SetUserDataAt(sparkasse, At(17, 12, 5), BackupOrigin.Local,
                        "Kundennummer", UserDataType.Text, "4711-0815");
                    // Same title as the day-17 call; the mapper receives the keys already on the
                    // entry, so it can return the same key and overwrite the earlier value.
                    SetUserDataAt(sparkasse, At(27, 9, 40), BackupOrigin.Cloud,
                        "Kundennummer", UserDataType.Text, "4711-0816");
                    SetUserDataAt(sparkasse, At(33, 18, 22), BackupOrigin.Local,
                        "Berater", UserDataType.Email, "j.berger@berliner-sparkasse.de");
                    SetUserDataAt(tk, At(19, 10, 12), BackupOrigin.Local,
                        "Versichertennummer", UserDataType.Text, "A123456789");
                    ModifyAt(sparkasse, At(20, 9, 4), BackupOrigin.Cloud,
                        ("url", "https://www.berliner-sparkasse.de/online-banking"));
                    // Removes the entry from the keychain, lowers live and records a deletion.
                    DeleteAt(abo, At(24, 16, 41), BackupOrigin.Cloud);
                    ModifyAt(netflix, At(30, 22, 10), BackupOrigin.Local,
                        ("password", RandomPassword(16)));
                    ModifyAt(bahn, At(34, 7, 55), BackupOrigin.Cloud,
                        ("note", "BahnCard 50, gültig bis 03/27"));
                    ModifyAt(personal, At(36, 10, 20), BackupOrigin.Local,
                        ("mobile_phone", "+49 170 1234567"));
                    // Several tuples in one call produce a single save and a single journal
                    // record.
                    ModifyAt(github, At(41, 14, 10), BackupOrigin.Local,
                        ("password", RandomPassword(24)),
                        ("note", "2FA via authenticator"));
                    // Without WithAttachments this step and the two visa attachment steps do
                    // nothing.
                    SetAttachmentAt(elster, At(40, 19, 30), BackupOrigin.Local,
                        "ELSTER-Zertifikat-Hinweis.txt",
                        "ELSTER Zertifikatsdatei\nAbgelegt: NAS /backup/elster/lena_2027.pfx\nGültig bis 11/2027\nErneuerung 4 Wochen vorher im ElsterOnline-Portal");
                    // The attachment added here is removed again at day 56, so the history holds
                    // both an attachment save and an attachment deletion for this entry.
                    SetAttachmentAt(visa, At(49, 15, 30), BackupOrigin.Local,
                        "Kartenvertrag-2026.txt",
                        "Kartenvertrag Visa DKB\nVertragsnummer 0815-4711\nStand 2026, Nachtrag Limit 5.000 EUR");
                    ModifyAt(telekom, At(51, 9, 15), BackupOrigin.Cloud,
                        ("password", RandomPassword(14)));
                    DeleteAttachmentAt(visa, At(56, 11, 45), BackupOrigin.Cloud);
                    ModifyAt(apple, At(57, 20, 2), BackupOrigin.Local,
                        ("password", RandomPassword(18)));
                    ModifyAt(amazon, At(58, 12, 45), BackupOrigin.Local,
                        ("password", RandomPassword(16)));
                    ModifyAt(kleinanzeigen, At(60, 18, 40), BackupOrigin.Cloud,
                        ("password", RandomPassword(14)));

                    // password change and back: the header is recorded once as baseline, once as changed
                    kc.ChangePassword(oldPw);
                    // Records the header written under the temporary password, with the Baseline
                    // origin and the day-0 time, before switching back.
                    if(j != null && j.RecordHeaderSaved(KeychainHeaderPath(), BackupOrigin.Baseline, HeaderChangeReason.Saved, day))
                        ++versions;
                    // Restores the chosen password, so the keychain ends up opening with the
                    // password reported in the return message.
                    kc.ChangePassword(password);
                    // The second header record carries the PasswordChanged reason and a day-63
                    // time.
                    if(j != null && j.RecordHeaderSaved(KeychainHeaderPath(), BackupOrigin.Local, HeaderChangeReason.PasswordChanged, At(63, 9, 12)))
                        ++versions;

                    // restore of an earlier version
                    ModifyAt(github, At(66, 14, 15), BackupOrigin.Restore,
                        ("password", RandomPassword(24)));
                    // The restore record refers to the entry by its Guid and is only written when
                    // a journal exists; it does not change versions.
                    if(j != null)
                        j.RecordRestore(false, github.Guid, null);
                    DeleteAt(dropbox, At(70, 21, 5), BackupOrigin.Local);
                    ModifyAt(sparkasse, At(72, 16, 54), BackupOrigin.Local,
                        ("password", RandomPassword(16)),
                        ("note", null)); // null removes the key
                    ModifyAt(giro, At(75, 9, 30), BackupOrigin.Cloud,
                        ("banking_pin", RandomPassword(5)));
                    ModifyAt(tax, At(78, 21, 15), BackupOrigin.Local,
                        ("note", "Belege bis 31.7. gesammelt ✓. Homeoffice-Pauschale 210 Tage. Handwerkerrechnung Bad (Lohnanteil 1.240 €). Abgabe über ELSTER bis 31.8."));
                    ModifyAt(gmx, At(80, 8, 31), BackupOrigin.Local,
                        ("url", "https://www.gmx.net/login"));
                    ModifyAt(linkedin, At(83, 13, 20), BackupOrigin.Cloud,
                        ("password", RandomPassword(18)));
                    ModifyAt(amazon, At(88, 17, 2), BackupOrigin.Local,
                        ("url", "https://www.amazon.de/ap/signin"));
                    ModifyAt(personal, At(89, 18, 30), BackupOrigin.Cloud,
                        ("phone", "+49 30 1234567"));
                    // The tuple type is the same in both branches, so a single ModifyAt call
                    // covers either kind of entry.
                    ModifyAt(wifi, At(89, 19), BackupOrigin.Local,
                        options.WithWifi ? ("wifi_password", RandomPassword(16)) : ("password", RandomPassword(14)));
                }
            }
            finally
            {
                // Closing here runs whether the steps completed or threw, but only after the
                // header check has passed.
                kc.Close();
            }
            // The log line lists the option flags so that a run can be matched to its settings;
            // live and versions are the final counter values.
            AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "demo keychain '" + name + "' created with " + live + " entries, " + versions + " history versions (wifi=" + options.WithWifi + ", attachments=" + options.WithAttachments + ", userdata=" + options.WithUserData + ", totp=" + options.WithTotp + ")");
            // The status text includes the keychain password in plain form and the live entry
            // count, but not the version count.
            return "Demo keychain \"" + name + "\" created · " + live + " entries · password \"" + password + "\"";

            // Offsets are added to the UTC midnight baseDay, e.g. At(3, 11, 48) is three days
            // after baseDay at 11:48 UTC.
            DateTime At(int days, int hours, int minutes = 0)
            {
                return baseDay.AddDays(days).AddHours(hours).AddMinutes(minutes);
            }

            // Builds the file path of an entry from the keychain name and the entry Guid; the
            // journal is given this path for each save or deletion.
            string EntryPath(GenericEntry e)
            {
                return Path.Combine(dir, FileKeychainStorage.EntryFileName(name, e.Guid));
            }

            // Returns the same header path that was checked after CreateNew.
            string KeychainHeaderPath()
            {
                return Path.Combine(dir, FileKeychainStorage.HeaderFileName(name));
            }

            // Uses the keychain's default factory when one is set and it returns an entry, and
            // otherwise a plain GenericEntry. Null values are skipped, so optional fields such as
            // a disabled TOTP account leave no key behind.
            GenericEntry Create(int type, string title, DateTime at, BackupOrigin origin, params (string, string)[] data)
            {
                GenericEntry e = Keychain.DefaultEntryFactory?.CreateEmpty(type) ?? new GenericEntry(type);
                e.Title = title;
                foreach(var (key, value) in data)
                {
                    if(value != null)
                        e.SetData(key, value);
                }
                // The entry is attached before it is saved, and saved before the journal is told
                // about it, so the journal always sees the content hash and LastModified of the
                // saved state.
                kc.AttachEntry(e);
                e.Save(true, false);
                // Counted even when no journal is present, since live tracks keychain content, not
                // history.
                ++live;
                if(j != null && j.RecordEntrySaved(e.Guid, EntryPath(e), origin, KeychainBackupJournal.ComputeContentHash(e), e.LastModified, at))
                    ++versions;
                return e;
            }

            // Unlike Create, a null value here removes the key, and keys not named in the tuples
            // are left unchanged.
            void ModifyAt(GenericEntry e, DateTime at, BackupOrigin origin, params (string, string)[] data)
            {
                foreach(var (key, value) in data)
                {
                    if(value == null)
                        e.RemoveData(key);
                    else
                        e.SetData(key, value);
                }
                e.Save(true, false);
                if(j != null && j.RecordEntrySaved(e.Guid, EntryPath(e), origin, KeychainBackupJournal.ComputeContentHash(e), e.LastModified, at))
                    ++versions;
            }

            void SetUserDataAt(GenericEntry e, DateTime at, BackupOrigin origin, string title, UserDataType type, string value)
            {
                // Both the flag and the mapper are needed; with either missing the step returns
                // before anything is saved or journaled.
                if(!options.WithUserData || options.UserDataKey == null)
                    return;
                // The mapper decides the storage key from the existing user data keys, the title
                // and the type; a null or empty result skips the field.
                string key = options.UserDataKey(e.GetUserData().Keys, title, type);
                if(string.IsNullOrEmpty(key))
                    return;
                // A null value removes the user data field; every call in Create passes a non-null
                // value, so fields are only set.
                if(value == null)
                    e.RemoveUserData(key);
                else
                    e.SetUserData(key, value);
                e.Save(true, false);
                if(j != null && j.RecordEntrySaved(e.Guid, EntryPath(e), origin, KeychainBackupJournal.ComputeContentHash(e), e.LastModified, at))
                    ++versions;
            }

            string AttachmentPath(GenericEntry e)
            {
                // Built from the keychain name and Guid like EntryPath, and passed to the journal
                // as the attachment's own file.
                return Path.Combine(dir, FileKeychainStorage.AttachmentFileName(name, e.Guid));
            }

            void SetAttachmentAt(GenericEntry e, DateTime at, BackupOrigin origin, string displayName, string content)
            {
                if(!options.WithAttachments)
                    return;
                // The text is stored as UTF-8 bytes under the given display name.
                e.Attach(Encoding.UTF8.GetBytes(content), displayName);
                e.Save(true, false);
                // One step yields up to two journal records: the changed entry and the attachment
                // file, each counted only if accepted.
                if(j != null && j.RecordEntrySaved(e.Guid, EntryPath(e), origin, KeychainBackupJournal.ComputeContentHash(e), e.LastModified, at))
                    ++versions;
                if(j != null && j.RecordAttachmentSaved(e.Guid, AttachmentPath(e), origin, at))
                    ++versions;
            }

            void DeleteAttachmentAt(GenericEntry e, DateTime at, BackupOrigin origin)
            {
                if(!options.WithAttachments)
                    return;
                // The entry is saved after removal, so the journal hashes the entry without its
                // attachment.
                e.RemoveAttachment();
                e.Save(true, false);
                if(j != null && j.RecordEntrySaved(e.Guid, EntryPath(e), origin, KeychainBackupJournal.ComputeContentHash(e), e.LastModified, at))
                    ++versions;
                // The deletion record gets null instead of a file path.
                if(j != null && j.RecordAttachmentDeleted(e.Guid, null, origin, at))
                    ++versions;
            }

            void DeleteAt(GenericEntry e, DateTime at, BackupOrigin origin)
            {
                // live is lowered together with the keychain deletion, whether or not a journal
                // exists.
                kc.DeleteEntry(e);
                --live;
                // EntryPath only combines folder, name and Guid, so it can still be computed after
                // the entry has left the keychain.
                if(j != null && j.RecordEntryDeleted(e.Guid, EntryPath(e), origin, at))
                    ++versions;
            }

            string RandomPassword(int len)
            {
                const string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!$%&";
                char[] result = new char[len];
                // Draws exactly len values from rnd, e.g. RandomPassword(5) for a banking PIN uses
                // five draws and returns five characters.
                for(int i = 0; i < len; i++)
                    result[i] = chars[rnd.Next(chars.Length)];
                return new string(result);
            }

            string Cat(string top, string sub = null)
            {
                // Flat categories are returned unless structured categories are on and a
                // sub-category exists; with both, ("Finanzen", "Banking") gives
                // "Finanzen/Banking".
                if(!options.WithStructuredCategories || sub == null)
                    return top;
                return top + "/" + sub;
            }

            string OtpAuthToJsonForDemo(string issuer, string account, string secret)
            {
                // Returns null when TOTP is off or no converter is set, which leads Create to omit
                // the key.
                if(!options.WithTotp || options.OtpAuthToJson == null)
                    return null;
                try
                {
                    // Issuer and account are percent-escaped and the secret is inserted as is. The
                    // URI fixes 6 digits and a 30-second period, and the converter's result is
                    // stored unchanged.
                    return options.OtpAuthToJson("otpauth://totp/" + Uri.EscapeDataString(issuer) + ":" + Uri.EscapeDataString(account) + "?secret=" + secret + "&issuer=" + Uri.EscapeDataString(issuer) + "&digits=6&period=30");
                }
                catch(Exception ex)
                {
                    // A failing converter only costs the TOTP field; the entry is still created
                    // and the run continues.
                    AppBase.AppBase.Singleton.Logging.Exception(ex, "DemoKeychain.Totp", LogLevel.Warn);
                    return null;
                }
            }

            // Every bulk entry gets the same timestamp and the Baseline origin, so the bulk
            // variant has no history beyond one version per entry.
            void CreateBulkEntries(int count, DateTime at)
            {
                (string Title, string Host, string Top, string Sub)[] catalog =
                {
                    ("Zalando", "zalando.de", "Shopping", "Mode"),
                    ("Otto", "otto.de", "Shopping", null),
                    ("eBay", "ebay.de", "Shopping", null),
                    ("IKEA", "ikea.com", "Zuhause", null),
                    ("MediaMarkt", "mediamarkt.de", "Shopping", "Technik"),
                    ("Lieferando", "lieferando.de", "Essen", null),
                    ("HelloFresh", "hellofresh.de", "Essen", null),
                    ("Rewe", "rewe.de", "Essen", "Lebensmittel"),
                    ("YouTube Premium", "youtube.com", "Streaming", null),
                    ("Twitch", "twitch.tv", "Streaming", null),
                    ("Audible", "audible.de", "Streaming", "Hörbücher"),
                    ("Steam", "steampowered.com", "Spiele", null),
                    ("Epic Games", "epicgames.com", "Spiele", null),
                    ("Nintendo", "nintendo.com", "Spiele", null),
                    ("Slack", "slack.com", "Arbeit", "Tools"),
                    ("Jira", "atlassian.net", "Arbeit", "Tools"),
                    ("Figma", "figma.com", "Arbeit", "Design"),
                    ("Notion", "notion.so", "Arbeit", "Tools"),
                    ("Zoom", "zoom.us", "Kommunikation", null),
                    ("Signal Desktop", "signal.org", "Kommunikation", null),
                    ("Mastodon", "mastodon.social", "Soziale Netze", null),
                    ("Instagram", "instagram.com", "Soziale Netze", null),
                    ("Strava", "strava.com", "Sport", null),
                    ("Urban Sports Club", "urbansportsclub.com", "Sport", null),
                    ("Lufthansa", "lufthansa.com", "Reisen", "Flüge"),
                    ("Airbnb", "airbnb.de", "Reisen", "Unterkunft"),
                    ("BVG", "bvg.de", "Reisen", "ÖPNV"),
                    ("ADAC", "adac.de", "Auto", null),
                    ("Vattenfall", "vattenfall.de", "Zuhause", "Verträge"),
                    ("Check24", "check24.de", "Finanzen", "Vergleich"),
                    ("Trade Republic", "traderepublic.com", "Finanzen", "Depot"),
                    ("N26", "n26.com", "Finanzen", "Banking"),
                    ("Coursera", "coursera.org", "Lernen", null),
                    ("Duolingo", "duolingo.com", "Lernen", null),
                    ("Stadtbibliothek", "voebb.de", "Lernen", null),
                    ("Doctolib", "doctolib.de", "Gesundheit", null),
                };
                // Password entries pick one of these usernames at random, which consumes one rnd
                // draw per entry.
                string[] users = { "lena.hoffmann@gmx.de", "lena.hoffmann", "lhoffmann", "lena.hoffmann.berlin@gmail.com", "lena.h" };
                for(int i = 0; i < count; i++)
                {
                    // The catalog repeats once count exceeds its 36 rows; the round number tells
                    // copies apart.
                    var (title, host, top, sub) = catalog[i % catalog.Length];
                    // For example, i = 40 gives row 4 in round 1, and the title gets " (2)"
                    // appended so that titles stay distinct.
                    int round = i / catalog.Length;
                    if(round > 0)
                        title = title + " (" + (round + 1) + ")";
                    // Computed for every index, but the card and bank cases use fixed finance
                    // categories instead.
                    string category = Cat(top, sub);
                    // Positions in each block of 20 pick the type: 7 and 17 are notes, 11 a credit
                    // card, 13 a bank account and 19 an identity. The other 15 are password
                    // entries. For example, i = 47 uses row 11 with " (2)" and becomes a note.
                    switch(i % 20)
                    {
                        case 7:
                        case 17:
                            Create(SpmEntryType.Note, title + " – Notiz", at, BackupOrigin.Baseline,
                                ("category", category),
                                ("note", "Kundennummer " + rnd.Next(100000, 999999) + ". Kündigungsfrist 3 Monate."));
                            // continue skips the password entry at the bottom of the loop, so each
                            // index creates exactly one entry.
                            continue;
                        case 11:
                            Create(SpmEntryType.CreditCard, "Karte " + title, at, BackupOrigin.Baseline,
                                ("category", Cat("Finanzen", "Karten")),
                                ("card_holder", "Lena Hoffmann"),
                                ("card_number", "4111 1111 1111 1111"),
                                ("valid_thru", rnd.Next(1, 13).ToString("00") + "/" + rnd.Next(27, 32)),
                                ("card_verification_code", rnd.Next(100, 1000).ToString()));
                            continue;
                        case 13:
                            Create(SpmEntryType.BankAccount, "Konto " + title, at, BackupOrigin.Baseline,
                                ("category", Cat("Finanzen", "Banking")),
                                ("iban", "DE02 1203 0000 0000 2020 51"),
                                ("bic", "BYLADEM1001"),
                                ("banking_pin", RandomPassword(5)));
                            continue;
                        case 19:
                            Create(SpmEntryType.PersonalIdentity, "Adresse " + title, at, BackupOrigin.Baseline,
                                ("firstname", "Lena"),
                                ("name", "Hoffmann"),
                                ("city", "Berlin"),
                                ("email", "lena.hoffmann@gmx.de"));
                            continue;
                    }
                    // Reached only by indices not handled in the switch; the password length is 12
                    // plus a draw of 0 to 8, so 12 to 20 characters.
                    Create(SpmEntryType.Password, title, at, BackupOrigin.Baseline,
                        ("category", category),
                        ("username", users[rnd.Next(users.Length)]),
                        ("password", RandomPassword(12 + rnd.Next(9))),
                        ("url", "https://www." + host));
                }
            }
        }

        /// <summary>
        /// The identity data key names; they match the strings used in the identity tuples of
        /// Create and the bulk loop.
        /// </summary>
        private static class PersonalIdentityEntry
        {
            public const string KEY_FIRSTNAME = "firstname";
            public const string KEY_NAME = "name";
            public const string KEY_STREET = "street";
            public const string KEY_HOUSENO = "houseno";
            public const string KEY_ZIP = "zip";
            public const string KEY_CITY = "city";
            public const string KEY_EMAIL = "email";
            public const string KEY_PHONE = "phone";
            public const string KEY_MOBILE_PHONE = "mobile_phone";
        }

        /// <summary>
        /// The password entry key names, including the key that holds the converted TOTP JSON.
        /// </summary>
        private static class PasswordEntry
        {
            public const string KEY_USERNAME = "username";
            public const string KEY_PASSWORD = "password";
            public const string KEY_URL = "url";
            public const string KEY_TOTP_ACCOUNT = "totp_account";
        }

        /// <summary>
        /// The bank account key names, matching the iban, bic and banking_pin tuples.
        /// </summary>
        private static class BankAccountEntry
        {
            public const string KEY_IBAN = "iban";
            public const string KEY_BIC = "bic";
            public const string KEY_BANKING_PIN = "banking_pin";
        }

        /// <summary>
        /// The credit card key names, matching the card tuples in both variants.
        /// </summary>
        private static class CreditCardEntry
        {
            public const string KEY_CARD_HOLDER = "card_holder";
            public const string KEY_CARD_NUMBER = "card_number";
            public const string KEY_VALID_THRU = "valid_thru";
            public const string KEY_CARD_VERIFICATION_CODE = "card_verification_code";
        }

        /// <summary>
        /// The Wi-Fi key names; the final Wi-Fi step changes the key named here as KEY_PASSWORD.
        /// </summary>
        private static class WiFiEntry
        {
            public const string KEY_SSID = "wifi_ssid";
            public const string KEY_PASSWORD = "wifi_password";
            public const string KEY_SECURITY = "wifi_security";
        }

        /// <summary>
        /// The integer type codes passed to the entry factory or the GenericEntry constructor by
        /// the local Create function.
        /// </summary>
        private static class SpmEntryType
        {
            public const int Password = 5;
            public const int BankAccount = 6;
            public const int CreditCard = 7;
            public const int PersonalIdentity = 8;
            public const int Note = 10;
            public const int WiFi = 11;
        }

        /// <summary>
        /// Passed to the UserDataKey mapper together with the field title, so it can choose a key
        /// per kind of value.
        /// </summary>
        public enum UserDataType { Text, Email }

        /// <summary>
        /// optional additions for the demo keychain
        /// </summary>
        public sealed class Options
        {
            // adds a Wi-Fi entry instead of a travel login
            public bool WithWifi { get; set; }
            // adds and removes file attachments
            public bool WithAttachments { get; set; }
            // adds user data fields (requires UserDataKey)
            public bool WithUserData { get; set; }
            // adds TOTP accounts (requires OtpAuthToJson)
            public bool WithTotp { get; set; }
            // categories with sub categories ("top/sub")
            public bool WithStructuredCategories { get; set; }
            // converts an otpauth URI into the stored TOTP JSON
            public Func<string, string> OtpAuthToJson { get; set; }
            // maps existing keys, title and type to the key of a user data field; null or empty skips the field
            public Func<IEnumerable<string>, string, UserDataType, string> UserDataKey { get; set; }
            /// <summary>
            /// A null or empty value here still falls back to KEYCHAIN_NAME in Create.
            /// </summary>
            public string KeychainName { get; set; } = KEYCHAIN_NAME;
            /// <summary>
            /// Falls back to PASSWORD in Create when null or empty; the temporary password appends
            /// "-old" to whichever value is used.
            /// </summary>
            public string Password { get; set; } = PASSWORD;
            // number of bulk entries without history; -1 = off
            public int EntryCount { get; set; } = -1;
        }

        /// <summary>
        /// The upper bound applied to EntryCount before bulk entries are created.
        /// </summary>
        public const int MAX_ENTRY_COUNT = 10000;

        public const string KEYCHAIN_NAME = "Demo";
        public const string PASSWORD = "demo";
        /// <summary>
        /// Equal to the temporary password that Create derives when the default password is used.
        /// </summary>
        public const string OLD_PASSWORD = "demo-old";

        /// <summary>
        /// The tag for the warnings and info line written by Create; TOTP conversion errors are
        /// logged under their own tag.
        /// </summary>
        private const string LOGTAG = "DemoKeychain";
    }
}
