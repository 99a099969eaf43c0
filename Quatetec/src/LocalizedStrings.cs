/*
 * Maps string keys to per-language text held in one static table, and resolves a key plus a
 * language code to a single string. Lookups by warning code go through _WarningLookup. It builds a
 * key from a prefix and the code and, for a dotted sub-code, retries with the part before the
 * first dot. The two Get overloads then choose the language, rewriting a few alias codes and
 * falling back to the "en" value of the entry. GetAll hands out the whole language map of a key
 * instead. The table is built once when the class is first used, and the methods here only read
 * it.
 */
using System.Collections.Generic;

namespace Quatetec
{
    /// <summary>
    /// The class holds no state apart from _strings, so every call answers from the same table with
    /// no instance or set-up needed. Each public lookup returns null rather than throwing when the
    /// key is null or absent. The one path here that can throw is the English fallback in Get(key,
    /// languageID), which depends on the entry carrying an "en" value. The warning helpers, Get and
    /// GetAll all read the same table, so adding or renaming a key changes what every one of them
    /// returns.
    /// </summary>
    public static class LocalizedStrings
    {
        /// <summary>
        /// Returns the long text of a warning. It calls _WarningLookup with the "warningmessage_"
        /// prefix, so the code "offline" reads the key "warningmessage_offline" in the current UI
        /// language. The result is null for a null or empty code. It is also null for a code whose
        /// own key is absent when its parent key is absent too, or when it has no parent. Callers
        /// therefore have to handle null before displaying the result, since neither the raw code
        /// nor an English placeholder is returned in that case.
        /// </summary>
        public static string WarningMessage(string warningCode)
        {
            // The prefix ends in an underscore because _WarningLookup joins prefix and code by
            // plain concatenation, with no separator of its own. Without the underscore, "offline"
            // would become "warningmessageoffline", which matches no entry, and every warning
            // would come back null. The short variant uses the same scheme with its own prefix, so
            // both families of keys in _strings follow the pattern prefix + code exactly.
            return _WarningLookup("warningmessage_", warningCode);
        }

        /// <summary>
        /// Returns the compact form of the same warning. Short and long texts live under parallel
        /// keys, for example "warningmessage_short_offline" beside "warningmessage_offline", and
        /// the two are looked up independently. Sub-code resolution and language fallback behave
        /// exactly as for the long form. A code therefore only gets a short text if a
        /// "warningmessage_short_" key exists for it or for its parent. The long entry existing
        /// does not make a short entry appear.
        /// </summary>
        public static string WarningMessageShort(string warningCode)
        {
            // Same lookup path as WarningMessage, with only the prefix changed. For the code
            // "refresh_token_failed.client_retired" it first tries
            // "warningmessage_short_refresh_token_failed.client_retired", which has its own entry
            // in the table, so that text is returned. It would fall back to
            // "warningmessage_short_refresh_token_failed" only if the dedicated sub-code key were
            // removed from _strings.
            return _WarningLookup("warningmessage_short_", warningCode);
        }

        // Looks up a warning text by its code. Codes are keys into _strings
        // behind the given prefix; a code without an entry yields null.
        private static string _WarningLookup(string keyPrefix, string warningCode)
        {
            // This check runs before any key is built or searched. Without it, a null code would
            // be concatenated into a lookup key and then reach warningCode.IndexOf below, which
            // throws NullReferenceException on a null string. An empty code likewise stops here
            // with null. The sub-code logic further down therefore never sees such input.
            if (string.IsNullOrEmpty(warningCode))
                return null;

            // exact match first
            string msg = Get(keyPrefix + warningCode);
            // Get already handles language choice and the English fallback. A non-null msg here
            // therefore means the exact key exists in _strings, and null means only that the key
            // is missing. A key built by concatenation is never null, so the null-key branch in
            // Get cannot be the cause. Because this return comes first, a dedicated sub-code entry
            // always wins over its parent. The parent text is used only when the sub-code has no
            // row at all, not when it lacks the requested language.
            if (msg != null)
                return msg;

            // sub-code (e.g. cloud_unreachable.forbidden): fall back to the
            // parent's message if the sub-code has no dedicated translation
            int dot = warningCode.IndexOf('.');
            // The test is dot > 0 rather than >= 0, so a code that begins with a dot has no parent
            // part and ends in null. Only the first dot counts: for "a.b.c" the fallback key uses
            // "a", and "a.b" is never tried. Example: "cloud_unreachable.forbidden" has no entry
            // of its own. Its dot is at index 17, so Substring(0, 17) gives "cloud_unreachable",
            // and the caller receives the text of "warningmessage_cloud_unreachable". The parent
            // lookup is the last attempt, and its null passes straight through.
            if (dot > 0)
                return Get(keyPrefix + warningCode.Substring(0, dot));

            // Reached when the exact key is missing and the code has no dot after its first
            // character. That is the case for any plain code with no entry under this prefix.
            // Callers then get null for both unknown codes and unknown families, rather than an
            // English text or the code itself, so telling "no warning text" apart from a real
            // message is left to them.
            return null;
        }

        // Returns the message for <paramref name="key"/> in the current UI language,
        // falling back to English if the specific language is not yet available.
        public static string Get(string key)
        {
            // Reads the language from AppBase.AppBase.Singleton on every call and caches nothing,
            // so a change of its LanguageID takes effect on the very next lookup. The
            // null-conditional operator passes null when Singleton is null, and the two-argument
            // overload turns that into "en". Strings fetched before that singleton exists
            // therefore come back in English instead of failing. Results depend on the singleton's
            // state at call time, so two calls with the same key can differ if the language
            // changes between them.
            return Get(key, AppBase.AppBase.Singleton?.LanguageID);
        }

        /// <summary>
        /// Resolves one key for an explicit language. An unknown key gives null. A known key gives
        /// the translation for the normalised language code or, failing that, the English text.
        /// Example: Get("warningmessage_short_offline", "JP") lowercases to "jp", maps it to "ja"
        /// and returns the Japanese entry. With "ko" no entry matches and the "en" text comes back.
        /// Keys are matched case-sensitively by the default string comparer, unlike the language
        /// code. Keys are not limited to warnings: "syncadvicefile_name" yields a file name ending
        /// in ".txt" that differs per language.
        /// </summary>
        public static string Get(string key, string languageID)
        {
            // Guards both a null key, which Dictionary.TryGetValue would reject with
            // ArgumentNullException, and an unknown key. In either case the caller gets null and
            // no language handling is done. The null test has to stay on the left of ||, because
            // short-circuiting is what keeps TryGetValue from ever receiving null. A missing key
            // never falls back to anything: there is no default text for unknown keys.
            if (key == null || !_strings.TryGetValue(key, out var oDictionaryTranslations))
                return null;

            // Lowercasing with the invariant culture makes "DE" and "de" equal whatever the
            // current culture is, matching the lowercase language codes used throughout _strings.
            // A null languageID becomes "en" directly, without touching the entry's other
            // languages. Only the whole string is compared afterwards. A tag that includes a
            // region, such as "de-DE", therefore becomes "de-de", matches no entry, and yields
            // English rather than German.
            string lang = languageID?.ToLowerInvariant() ?? "en";
            // Alias codes are rewritten to the code the table actually uses for that language,
            // here "gr" to "el". The rewrite runs after lowercasing, so "GR" is covered as well.
            // Without it, "gr" would miss every entry and silently drop to the English text
            // instead of the Greek one.
            if (lang == "gr") lang = "el";
            // Same aliasing for "jp", rewritten to "ja", the code under which the table's entries
            // store that language. The checks are independent and none can yield another alias, so
            // their order among themselves does not matter, but they must all follow the
            // lowercasing step.
            if (lang == "jp") lang = "ja";
            // Both "nb" and "nn" collapse onto "no", because each entry holds a single value under
            // "no" for that language. While this mapping stays, a separate "nb" or "nn" value
            // added to an entry could never be reached through Get, since the code is rewritten
            // before the lookup. GetAll would still return it.
            if (lang == "nb" || lang == "nn") lang = "no";

            // A direct hit on the normalised code returns that translation. A miss here does not
            // mean the key is unknown, which was settled above. It only means this entry has no
            // value for lang, and the code falls through to the English value instead of returning
            // null.
            if (oDictionaryTranslations.TryGetValue(lang, out var oTranslation))
                return oTranslation;

            // This fallback serves any language the entry does not carry. It uses the indexer
            // rather than TryGetValue, so each entry in _strings has to contain an "en" value. An
            // entry without one would throw KeyNotFoundException for every language it does not
            // list, while the languages it does list would keep working. All entries currently in
            // the table provide "en", which keeps this path from throwing.
            return oDictionaryTranslations["en"];
        }

        // Returns every language variant of a key. The dictionary is the shared
        // internal instance - callers must not modify it.
        public static IReadOnlyDictionary<string, string> GetAll(string key)
        {
            // Same guard as in Get: a null or unknown key gives null, and the null test must stay
            // first so that TryGetValue never sees null. No language code is involved here, so
            // none of the aliasing and none of the English fallback applies.
            if (key == null || !_strings.TryGetValue(key, out var oDictionaryTranslations))
                return null;
            // The returned map is keyed by the table's own codes, such as "el", "ja" and "no", not
            // by aliases such as "gr" or "jp". It lists only the languages the entry carries. Its
            // values are the raw strings, so the placeholders "{name}" and "{error}" in the
            // generationconflict_rename_done and generationconflict_rename_failed entries are
            // still there for the caller to fill in.
            return oDictionaryTranslations;
        }

        /// <summary>
        /// The outer key is the full message key, and the inner key is a lowercase language code
        /// mapped to its text. Index initializers assign through the setter, so a repeated key or
        /// language later in this literal silently replaces the earlier one instead of failing.
        /// Each entry needs "en" for Get's fallback. Warning keys come in pairs under
        /// "warningmessage_" and "warningmessage_short_". A dotted key such as
        /// "warningmessage_cloud_unreachable.not_found" is a sub-code whose parent must exist for
        /// the dot fallback. "{name}" and "{error}" come back unexpanded from every lookup.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _strings = new Dictionary<string, Dictionary<string, string>>
        {
            ["warningmessage_offline"] = new Dictionary<string, string>
            {
                ["en"] = "No internet connection – changes are saved locally and will be synced later.",
                ["cs"] = "Žádné připojení k internetu – změny se ukládají místně a synchronizují se později.",
                ["da"] = "Ingen internetforbindelse – ændringer gemmes lokalt og synkroniseres senere.",
                ["de"] = "Keine Internetverbindung – Änderungen werden lokal gespeichert und später synchronisiert.",
                ["el"] = "Δεν υπάρχει σύνδεση στο διαδίκτυο – οι αλλαγές αποθηκεύονται τοπικά και θα συγχρονιστούν αργότερα.",
                ["es"] = "Sin conexión a internet: los cambios se guardan localmente y se sincronizarán más tarde.",
                ["fi"] = "Ei internetyhteyttä – muutokset tallennetaan paikallisesti ja synkronoidaan myöhemmin.",
                ["fr"] = "Pas de connexion Internet – les modifications sont enregistrées localement et seront synchronisées plus tard.",
                ["it"] = "Nessuna connessione a internet: le modifiche vengono salvate localmente e sincronizzate più tardi.",
                ["ja"] = "インターネット接続がありません。変更はローカルに保存され、後で同期されます。",
                ["nl"] = "Geen internetverbinding – wijzigingen worden lokaal opgeslagen en later gesynchroniseerd.",
                ["no"] = "Ingen internettforbindelse – endringer lagres lokalt og synkroniseres senere.",
                ["pl"] = "Brak połączenia z internetem – zmiany są zapisywane lokalnie i zostaną zsynchronizowane później.",
                ["pt"] = "Sem ligação à internet – as alterações são guardadas localmente e serão sincronizadas mais tarde.",
                ["ru"] = "Нет подключения к интернету – изменения сохраняются локально и будут синхронизированы позже.",
                ["sv"] = "Ingen internetanslutning – ändringar sparas lokalt och synkroniseras senare.",
            },
            ["warningmessage_short_offline"] = new Dictionary<string, string>
            {
                ["en"] = "No internet connection",
                ["cs"] = "Žádné připojení k internetu",
                ["da"] = "Ingen internetforbindelse",
                ["de"] = "Keine Internetverbindung",
                ["el"] = "Χωρίς σύνδεση στο Internet",
                ["es"] = "Sin conexión a Internet",
                ["fi"] = "Ei internetyhteyttä",
                ["fr"] = "Aucune connexion Internet",
                ["it"] = "Nessuna connessione a Internet",
                ["ja"] = "インターネット接続がありません",
                ["nl"] = "Geen internetverbinding",
                ["no"] = "Ingen internettforbindelse",
                ["pl"] = "Brak połączenia z internetem",
                ["pt"] = "Sem conexão com a internet",
                ["ru"] = "Нет подключения к интернету",
                ["sv"] = "Ingen internetanslutning",
            },

            ["warningmessage_cloud_unreachable"] = new Dictionary<string, string>
            {
                ["en"] = "The cloud service is currently unreachable – changes are saved locally and will be synced later.",
                ["cs"] = "Cloudová služba je momentálně nedostupná – změny se ukládají místně a synchronizují se později.",
                ["da"] = "Cloudtjenesten kan ikke nås i øjeblikket – ændringer gemmes lokalt og synkroniseres senere.",
                ["de"] = "Der Cloud-Dienst ist derzeit nicht erreichbar – Änderungen werden lokal gespeichert und später synchronisiert.",
                ["el"] = "Η υπηρεσία cloud δεν είναι προσβάσιμη αυτήν τη στιγμή – οι αλλαγές αποθηκεύονται τοπικά και θα συγχρονιστούν αργότερα.",
                ["es"] = "El servicio en la nube no está disponible en este momento: los cambios se guardan localmente y se sincronizarán más tarde.",
                ["fi"] = "Pilvipalvelu ei ole juuri nyt tavoitettavissa – muutokset tallennetaan paikallisesti ja synkronoidaan myöhemmin.",
                ["fr"] = "Le service cloud est actuellement inaccessible – les modifications sont enregistrées localement et seront synchronisées plus tard.",
                ["it"] = "Il servizio cloud non è al momento raggiungibile: le modifiche vengono salvate localmente e sincronizzate più tardi.",
                ["ja"] = "クラウドサービスに現在接続できません。変更はローカルに保存され、後で同期されます。",
                ["nl"] = "De cloudservice is momenteel niet bereikbaar – wijzigingen worden lokaal opgeslagen en later gesynchroniseerd.",
                ["no"] = "Skytjenesten er ikke tilgjengelig for øyeblikket – endringer lagres lokalt og synkroniseres senere.",
                ["pl"] = "Usługa chmury jest obecnie niedostępna – zmiany są zapisywane lokalnie i zostaną zsynchronizowane później.",
                ["pt"] = "O serviço de nuvem está atualmente inacessível – as alterações são guardadas localmente e serão sincronizadas mais tarde.",
                ["ru"] = "Облачный сервис сейчас недоступен – изменения сохраняются локально и будут синхронизированы позже.",
                ["sv"] = "Molntjänsten kan inte nås just nu – ändringar sparas lokalt och synkroniseras senare.",
            },
            ["warningmessage_short_cloud_unreachable"] = new Dictionary<string, string>
            {
                ["en"] = "Cloud not reachable",
                ["cs"] = "Cloud není dostupný",
                ["da"] = "Cloud er ikke tilgængelig",
                ["de"] = "Cloud nicht erreichbar",
                ["el"] = "Το cloud δεν είναι διαθέσιμο",
                ["es"] = "No se puede acceder a la nube",
                ["fi"] = "Pilvipalvelu ei ole tavoitettavissa",
                ["fr"] = "Cloud inaccessible",
                ["it"] = "Cloud non raggiungibile",
                ["ja"] = "クラウドに接続できません",
                ["nl"] = "Cloud niet bereikbaar",
                ["no"] = "Skyen er ikke tilgjengelig",
                ["pl"] = "Chmura jest niedostępna",
                ["pt"] = "Nuvem inacessível",
                ["ru"] = "Облако недоступно",
                ["sv"] = "Molnet kan inte nås",
            },

            ["warningmessage_cloud_unreachable.cloud_readonly"] = new Dictionary<string, string>
            {
                ["en"] = "Your cloud storage is full or read-only. Please check your cloud account – changes are saved locally in the meantime.",
                ["cs"] = "Vaše cloudové úložiště je plné nebo jen pro čtení. Zkontrolujte svůj cloudový účet – změny se mezitím ukládají místně.",
                ["da"] = "Dit cloudlager er fuldt eller skrivebeskyttet. Kontrollér din cloudkonto – ændringer gemmes lokalt i mellemtiden.",
                ["de"] = "Ihr Cloud-Speicher ist voll oder schreibgeschützt. Bitte prüfen Sie Ihr Cloud-Konto – Änderungen werden solange lokal gespeichert.",
                ["el"] = "Ο αποθηκευτικός χώρος cloud είναι πλήρης ή μόνο για ανάγνωση. Ελέγξτε τον λογαριασμό cloud σας – στο μεταξύ οι αλλαγές αποθηκεύονται τοπικά.",
                ["es"] = "Su almacenamiento en la nube está lleno o es de solo lectura. Compruebe su cuenta en la nube; mientras tanto, los cambios se guardan localmente.",
                ["fi"] = "Pilvitallennustilasi on täynnä tai vain luku -tilassa. Tarkista pilvitilisi – muutokset tallennetaan sitä ennen paikallisesti.",
                ["fr"] = "Votre stockage cloud est plein ou en lecture seule. Veuillez vérifier votre compte cloud – en attendant, les modifications sont enregistrées localement.",
                ["it"] = "Il tuo spazio di archiviazione cloud è pieno o di sola lettura. Controlla il tuo account cloud: nel frattempo le modifiche vengono salvate localmente.",
                ["ja"] = "クラウドストレージが満杯か読み取り専用になっています。クラウドアカウントをご確認ください。変更はその間ローカルに保存されます。",
                ["nl"] = "Uw cloudopslag is vol of alleen-lezen. Controleer uw cloudaccount – wijzigingen worden intussen lokaal opgeslagen.",
                ["no"] = "Skylagringen din er full eller skrivebeskyttet. Kontroller skykontoen din – endringer lagres lokalt i mellomtiden.",
                ["pl"] = "Twoja pamięć w chmurze jest pełna lub tylko do odczytu. Sprawdź swoje konto w chmurze – w międzyczasie zmiany są zapisywane lokalnie.",
                ["pt"] = "O seu armazenamento na nuvem está cheio ou em modo de só leitura. Verifique a sua conta de nuvem – entretanto, as alterações são guardadas localmente.",
                ["ru"] = "Ваше облачное хранилище переполнено или доступно только для чтения. Проверьте свою облачную учетную запись – пока изменения сохраняются локально.",
                ["sv"] = "Din molnlagring är full eller skrivskyddad. Kontrollera ditt molnkonto – ändringar sparas lokalt under tiden.",
            },
            ["warningmessage_short_cloud_unreachable.cloud_readonly"] = new Dictionary<string, string>
            {
                ["en"] = "Cloud storage is full or read-only – changes are saved locally",
                ["cs"] = "Cloudové úložiště je plné nebo jen pro čtení – změny se ukládají místně",
                ["da"] = "Cloudlageret er fuldt eller skrivebeskyttet – ændringer gemmes lokalt",
                ["de"] = "Cloud-Speicher voll oder schreibgeschützt – Änderungen werden lokal gespeichert",
                ["el"] = "Ο χώρος cloud είναι πλήρης ή μόνο για ανάγνωση – οι αλλαγές αποθηκεύονται τοπικά",
                ["es"] = "El almacenamiento en la nube está lleno o es de solo lectura: los cambios se guardan localmente",
                ["fi"] = "Pilvitallennustila on täynnä tai vain luku -tilassa – muutokset tallennetaan paikallisesti",
                ["fr"] = "Stockage cloud plein ou en lecture seule – les modifications sont enregistrées localement",
                ["it"] = "Spazio cloud pieno o di sola lettura: le modifiche vengono salvate localmente",
                ["ja"] = "クラウドストレージが満杯か読み取り専用です。変更はローカルに保存されます",
                ["nl"] = "Cloudopslag vol of alleen-lezen – wijzigingen worden lokaal opgeslagen",
                ["no"] = "Skylagringen er full eller skrivebeskyttet – endringer lagres lokalt",
                ["pl"] = "Pamięć w chmurze jest pełna lub tylko do odczytu – zmiany są zapisywane lokalnie",
                ["pt"] = "Armazenamento na nuvem cheio ou só de leitura – as alterações são guardadas localmente",
                ["ru"] = "Облачное хранилище переполнено или только для чтения – изменения сохраняются локально",
                ["sv"] = "Molnlagringen är full eller skrivskyddad – ändringar sparas lokalt",
            },

            ["warningmessage_cloud_unreachable.not_found"] = new Dictionary<string, string>
            {
                ["en"] = "The keychain's cloud folder no longer exists – it will be recreated on the next synchronization. Changes are saved locally in the meantime.",
                ["cs"] = "Cloudová složka klíčenky již neexistuje – bude znovu vytvořena při další synchronizaci. Změny se mezitím ukládají místně.",
                ["da"] = "Nøgleringens cloudmappe findes ikke længere – den oprettes igen ved næste synkronisering. Ændringer gemmes lokalt i mellemtiden.",
                ["de"] = "Der Cloud-Ordner des Schlüsselbunds existiert nicht mehr – er wird bei der nächsten Synchronisierung neu angelegt. Änderungen werden solange lokal gespeichert.",
                ["el"] = "Ο φάκελος cloud της κλειδοθήκης δεν υπάρχει πλέον – θα δημιουργηθεί ξανά στον επόμενο συγχρονισμό. Στο μεταξύ οι αλλαγές αποθηκεύονται τοπικά.",
                ["es"] = "La carpeta del llavero en la nube ya no existe: se volverá a crear en la próxima sincronización. Mientras tanto, los cambios se guardan localmente.",
                ["fi"] = "Avainnipun pilvikansiota ei enää ole – se luodaan uudelleen seuraavassa synkronoinnissa. Muutokset tallennetaan sitä ennen paikallisesti.",
                ["fr"] = "Le dossier cloud du trousseau n'existe plus – il sera recréé lors de la prochaine synchronisation. En attendant, les modifications sont enregistrées localement.",
                ["it"] = "La cartella cloud del portachiavi non esiste più: verrà ricreata alla prossima sincronizzazione. Nel frattempo le modifiche vengono salvate localmente.",
                ["ja"] = "キーチェーンのクラウドフォルダーは存在しなくなりました。次回の同期時に再作成されます。変更はその間ローカルに保存されます。",
                ["nl"] = "De cloudmap van de sleutelbos bestaat niet meer – deze wordt bij de volgende synchronisatie opnieuw aangemaakt. Wijzigingen worden intussen lokaal opgeslagen.",
                ["no"] = "Nøkkelringens skymappe finnes ikke lenger – den opprettes på nytt ved neste synkronisering. Endringer lagres lokalt i mellomtiden.",
                ["pl"] = "Folder pęku kluczy w chmurze już nie istnieje – zostanie utworzony ponownie przy następnej synchronizacji. W międzyczasie zmiany są zapisywane lokalnie.",
                ["pt"] = "A pasta do porta-chaves na nuvem já não existe – será recriada na próxima sincronização. Entretanto, as alterações são guardadas localmente.",
                ["ru"] = "Облачная папка связки ключей больше не существует – она будет создана заново при следующей синхронизации. Пока изменения сохраняются локально.",
                ["sv"] = "Nyckelringens molnmapp finns inte längre – den skapas på nytt vid nästa synkronisering. Ändringar sparas lokalt under tiden.",
            },
            ["warningmessage_short_cloud_unreachable.not_found"] = new Dictionary<string, string>
            {
                ["en"] = "Cloud folder of the keychain no longer exists – it will be recreated on the next sync",
                ["cs"] = "Cloudová složka klíčenky již neexistuje – bude znovu vytvořena při další synchronizaci",
                ["da"] = "Nøgleringens cloud-mappe findes ikke længere – den oprettes igen ved næste synkronisering",
                ["de"] = "Cloud-Ordner des Schlüsselbunds existiert nicht mehr – er wird bei der nächsten Synchronisierung neu angelegt",
                ["el"] = "Ο φάκελος cloud της κλειδοθήκης δεν υπάρχει πλέον – θα δημιουργηθεί ξανά στον επόμενο συγχρονισμό",
                ["es"] = "La carpeta del llavero en la nube ya no existe: se volverá a crear en la próxima sincronización",
                ["fi"] = "Avainnipun pilvikansiota ei enää ole – se luodaan uudelleen seuraavassa synkronoinnissa",
                ["fr"] = "Le dossier cloud du trousseau n'existe plus – il sera recréé lors de la prochaine synchronisation",
                ["it"] = "La cartella cloud del portachiavi non esiste più: verrà ricreata alla prossima sincronizzazione",
                ["ja"] = "キーチェーンのクラウドフォルダーは存在しなくなりました。次回の同期時に再作成されます",
                ["nl"] = "De cloudmap van de sleutelbos bestaat niet meer – deze wordt bij de volgende synchronisatie opnieuw aangemaakt",
                ["no"] = "Nøkkelringens skymappe finnes ikke lenger – den opprettes på nytt ved neste synkronisering",
                ["pl"] = "Folder pęku kluczy w chmurze już nie istnieje – zostanie utworzony ponownie przy następnej synchronizacji",
                ["pt"] = "A pasta do porta-chaves na nuvem já não existe – será recriada na próxima sincronização",
                ["ru"] = "Облачная папка связки ключей больше не существует – она будет создана заново при следующей синхронизации",
                ["sv"] = "Nyckelringens molnmapp finns inte längre – den skapas på nytt vid nästa synkronisering",
            },

            ["warningmessage_refresh_token_failed"] = new Dictionary<string, string>
            {
                ["en"] = "The cloud connection has expired and needs to be renewed. Please reconnect to continue synchronizing.",
                ["cs"] = "Připojení ke cloudu vypršelo a je třeba ho obnovit. Připojte se znovu, abyste mohli pokračovat v synchronizaci.",
                ["da"] = "Cloudforbindelsen er udløbet og skal fornyes. Opret forbindelse igen for at fortsætte synkroniseringen.",
                ["de"] = "Die Cloud-Verbindung ist abgelaufen und muss erneuert werden. Bitte verbinden Sie sich erneut, um weiter zu synchronisieren.",
                ["el"] = "Η σύνδεση cloud έληξε και πρέπει να ανανεωθεί. Συνδεθείτε ξανά για να συνεχίσετε τον συγχρονισμό.",
                ["es"] = "La conexión con la nube ha caducado y debe renovarse. Vuelva a conectarse para seguir sincronizando.",
                ["fi"] = "Pilviyhteys on vanhentunut ja se on uusittava. Yhdistä uudelleen jatkaaksesi synkronointia.",
                ["fr"] = "La connexion cloud a expiré et doit être renouvelée. Veuillez vous reconnecter pour continuer la synchronisation.",
                ["it"] = "La connessione cloud è scaduta e deve essere rinnovata. Riconnettiti per continuare la sincronizzazione.",
                ["ja"] = "クラウド接続の有効期限が切れたため、更新する必要があります。同期を続行するには再接続してください。",
                ["nl"] = "De cloudverbinding is verlopen en moet worden vernieuwd. Maak opnieuw verbinding om door te gaan met synchroniseren.",
                ["no"] = "Skytilkoblingen er utløpt og må fornyes. Koble til igjen for å fortsette synkroniseringen.",
                ["pl"] = "Połączenie z chmurą wygasło i wymaga odnowienia. Połącz się ponownie, aby kontynuować synchronizację.",
                ["pt"] = "A ligação à nuvem expirou e precisa de ser renovada. Volte a ligar-se para continuar a sincronizar.",
                ["ru"] = "Срок действия облачного подключения истек, его необходимо обновить. Подключитесь снова, чтобы продолжить синхронизацию.",
                ["sv"] = "Molnanslutningen har gått ut och måste förnyas. Anslut igen för att fortsätta synkroniseringen.",
            },
            ["warningmessage_short_refresh_token_failed"] = new Dictionary<string, string>
            {
                ["en"] = "Cloud connection expired – please reconnect",
                ["cs"] = "Připojení ke cloudu vypršelo – připojte se znovu",
                ["da"] = "Cloudforbindelsen er udløbet – opret forbindelse igen",
                ["de"] = "Cloud-Verbindung abgelaufen – bitte erneut verbinden",
                ["el"] = "Η σύνδεση cloud έληξε – συνδεθείτε ξανά",
                ["es"] = "La conexión con la nube ha caducado: vuelva a conectarse",
                ["fi"] = "Pilviyhteys on vanhentunut – yhdistä uudelleen",
                ["fr"] = "Connexion cloud expirée – veuillez vous reconnecter",
                ["it"] = "Connessione cloud scaduta: riconnettiti",
                ["ja"] = "クラウド接続の有効期限が切れました。再接続してください",
                ["nl"] = "Cloudverbinding verlopen – maak opnieuw verbinding",
                ["no"] = "Skytilkoblingen er utløpt – koble til igjen",
                ["pl"] = "Połączenie z chmurą wygasło – połącz się ponownie",
                ["pt"] = "Ligação à nuvem expirada – volte a ligar-se",
                ["ru"] = "Облачное подключение истекло – подключитесь снова",
                ["sv"] = "Molnanslutningen har gått ut – anslut igen",
            },

            ["warningmessage_refresh_token_failed.client_retired"] = new Dictionary<string, string>
            {
                ["en"] = "For security reasons, your cloud connection has to be set up again once after this update. Please reconnect to continue synchronizing. Your data is not affected.",
                ["cs"] = "Z bezpečnostních důvodů je třeba po této aktualizaci jednorázově znovu nastavit připojení ke cloudu. Připojte se znovu, abyste mohli pokračovat v synchronizaci. Vaše data tím nejsou dotčena.",
                ["da"] = "Af sikkerhedsmæssige årsager skal din cloudforbindelse konfigureres igen én gang efter denne opdatering. Opret forbindelse igen for at fortsætte synkroniseringen. Dine data påvirkes ikke.",
                ["de"] = "Aus Sicherheitsgründen muss Ihre Cloud-Verbindung nach diesem Update einmalig neu eingerichtet werden. Bitte verbinden Sie sich erneut, um weiter zu synchronisieren. Ihre Daten sind davon nicht betroffen.",
                ["el"] = "Για λόγους ασφαλείας, η σύνδεση cloud πρέπει να ρυθμιστεί ξανά μία φορά μετά από αυτή την ενημέρωση. Συνδεθείτε ξανά για να συνεχίσετε τον συγχρονισμό. Τα δεδομένα σας δεν επηρεάζονται.",
                ["es"] = "Por motivos de seguridad, su conexión con la nube debe configurarse de nuevo una vez tras esta actualización. Vuelva a conectarse para seguir sincronizando. Sus datos no se ven afectados.",
                ["fi"] = "Turvallisuussyistä pilviyhteys on määritettävä uudelleen kerran tämän päivityksen jälkeen. Yhdistä uudelleen jatkaaksesi synkronointia. Tämä ei vaikuta tietoihisi.",
                ["fr"] = "Pour des raisons de sécurité, votre connexion cloud doit être reconfigurée une fois après cette mise à jour. Veuillez vous reconnecter pour continuer la synchronisation. Vos données ne sont pas concernées.",
                ["it"] = "Per motivi di sicurezza, dopo questo aggiornamento la connessione cloud deve essere configurata di nuovo una sola volta. Riconnettiti per continuare la sincronizzazione. I tuoi dati non sono interessati.",
                ["ja"] = "セキュリティ上の理由により、このアップデートの後にクラウド接続を一度設定し直す必要があります。同期を続行するには再接続してください。データには影響ありません。",
                ["nl"] = "Om veiligheidsredenen moet uw cloudverbinding na deze update eenmalig opnieuw worden ingesteld. Maak opnieuw verbinding om door te gaan met synchroniseren. Uw gegevens worden hierdoor niet beïnvloed.",
                ["no"] = "Av sikkerhetshensyn må skytilkoblingen settes opp på nytt én gang etter denne oppdateringen. Koble til igjen for å fortsette synkroniseringen. Dataene dine påvirkes ikke.",
                ["pl"] = "Ze względów bezpieczeństwa po tej aktualizacji połączenie z chmurą trzeba jednorazowo skonfigurować ponownie. Połącz się ponownie, aby kontynuować synchronizację. Nie ma to wpływu na Twoje dane.",
                ["pt"] = "Por motivos de segurança, a sua ligação à nuvem tem de ser configurada novamente uma vez após esta atualização. Volte a ligar-se para continuar a sincronizar. Os seus dados não são afetados.",
                ["ru"] = "По соображениям безопасности после этого обновления облачное подключение необходимо один раз настроить заново. Подключитесь снова, чтобы продолжить синхронизацию. Ваши данные не затронуты.",
                ["sv"] = "Av säkerhetsskäl måste din molnanslutning konfigureras om en gång efter den här uppdateringen. Anslut igen för att fortsätta synkroniseringen. Dina data påverkas inte.",
            },
            ["warningmessage_short_refresh_token_failed.client_retired"] = new Dictionary<string, string>
            {
                ["en"] = "Security update – please reconnect to the cloud",
                ["cs"] = "Aktualizace zabezpečení – připojte se znovu ke cloudu",
                ["da"] = "Sikkerhedsopdatering – opret cloudforbindelsen igen",
                ["de"] = "Sicherheitsupdate – bitte erneut mit der Cloud verbinden",
                ["el"] = "Ενημέρωση ασφαλείας – συνδεθείτε ξανά στο cloud",
                ["es"] = "Actualización de seguridad: vuelva a conectarse a la nube",
                ["fi"] = "Tietoturvapäivitys – yhdistä pilveen uudelleen",
                ["fr"] = "Mise à jour de sécurité – veuillez vous reconnecter au cloud",
                ["it"] = "Aggiornamento di sicurezza: riconnettiti al cloud",
                ["ja"] = "セキュリティ更新のため、クラウドに再接続してください",
                ["nl"] = "Beveiligingsupdate – maak opnieuw verbinding met de cloud",
                ["no"] = "Sikkerhetsoppdatering – koble til skyen igjen",
                ["pl"] = "Aktualizacja zabezpieczeń – połącz się ponownie z chmurą",
                ["pt"] = "Atualização de segurança – volte a ligar-se à nuvem",
                ["ru"] = "Обновление безопасности – подключитесь к облаку снова",
                ["sv"] = "Säkerhetsuppdatering – anslut till molnet igen",
            },

            ["warningmessage_local_file_invalid"] = new Dictionary<string, string>
            {
                ["en"] = "A damaged keychain file was skipped during synchronization. The other files were synced normally.",
                ["cs"] = "Poškozený soubor klíčenky byl při synchronizaci přeskočen. Ostatní soubory byly synchronizovány normálně.",
                ["da"] = "En beskadiget nøglering-fil blev sprunget over under synkroniseringen. De øvrige filer blev synkroniseret normalt.",
                ["de"] = "Eine beschädigte Schlüsselbund-Datei wurde bei der Synchronisierung übersprungen. Die übrigen Dateien wurden normal synchronisiert.",
                ["el"] = "Ένα κατεστραμμένο αρχείο κλειδοθήκης παραλείφθηκε κατά τον συγχρονισμό. Τα υπόλοιπα αρχεία συγχρονίστηκαν κανονικά.",
                ["es"] = "Se omitió un archivo de llavero dañado durante la sincronización. Los demás archivos se sincronizaron con normalidad.",
                ["fi"] = "Vioittunut avainnipputiedosto ohitettiin synkronoinnissa. Muut tiedostot synkronoitiin normaalisti.",
                ["fr"] = "Un fichier de trousseau endommagé a été ignoré lors de la synchronisation. Les autres fichiers ont été synchronisés normalement.",
                ["it"] = "Un file del portachiavi danneggiato è stato ignorato durante la sincronizzazione. Gli altri file sono stati sincronizzati normalmente.",
                ["ja"] = "破損したキーチェーンファイルは同期時にスキップされました。他のファイルは正常に同期されています。",
                ["nl"] = "Een beschadigd sleutelbosbestand is tijdens de synchronisatie overgeslagen. De overige bestanden zijn normaal gesynchroniseerd.",
                ["no"] = "En skadet nøkkelringfil ble hoppet over under synkroniseringen. De andre filene ble synkronisert som normalt.",
                ["pl"] = "Uszkodzony plik pęku kluczy został pominięty podczas synchronizacji. Pozostałe pliki zsynchronizowano normalnie.",
                ["pt"] = "Um ficheiro de porta-chaves danificado foi ignorado durante a sincronização. Os restantes ficheiros foram sincronizados normalmente.",
                ["ru"] = "Поврежденный файл связки ключей был пропущен при синхронизации. Остальные файлы синхронизированы в обычном режиме.",
                ["sv"] = "En skadad nyckelringsfil hoppades över under synkroniseringen. Övriga filer synkroniserades normalt.",
            },
            ["warningmessage_short_local_file_invalid"] = new Dictionary<string, string>
            {
                ["en"] = "A damaged keychain file was skipped during sync",
                ["cs"] = "Poškozený soubor klíčenky byl při synchronizaci přeskočen",
                ["da"] = "En beskadiget nøglering-fil blev sprunget over under synkroniseringen",
                ["de"] = "Eine beschädigte Schlüsselbund-Datei wurde beim Synchronisieren übersprungen",
                ["el"] = "Ένα κατεστραμμένο αρχείο κλειδοθήκης παραλείφθηκε κατά τον συγχρονισμό",
                ["es"] = "Se omitió un archivo de llavero dañado durante la sincronización",
                ["fi"] = "Vioittunut avainnipputiedosto ohitettiin synkronoinnissa",
                ["fr"] = "Un fichier de trousseau endommagé a été ignoré lors de la synchronisation",
                ["it"] = "Un file del portachiavi danneggiato è stato ignorato durante la sincronizzazione",
                ["ja"] = "破損したキーチェーンファイルは同期時にスキップされました",
                ["nl"] = "Een beschadigd sleutelbosbestand is bij het synchroniseren overgeslagen",
                ["no"] = "En skadet nøkkelringfil ble hoppet over under synkroniseringen",
                ["pl"] = "Uszkodzony plik pęku kluczy został pominięty podczas synchronizacji",
                ["pt"] = "Um ficheiro de porta-chaves danificado foi ignorado durante a sincronização",
                ["ru"] = "Поврежденный файл связки ключей был пропущен при синхронизации",
                ["sv"] = "En skadad nyckelringsfil hoppades över under synkroniseringen",
            },

            ["warningmessage_generation_conflict"] = new Dictionary<string, string>
            {
                ["en"] = "The keychain on this device and the one in the cloud are different keychains with the same name. Synchronization has been stopped so that neither can overwrite the other; your local entries are unchanged. To resolve this you can rename the local copy - it then stays on this device, separate from the cloud - or delete one of the two copies, on this device or in the cloud.",
                ["cs"] = "Klíčenka v tomto zařízení a klíčenka v cloudu jsou různé klíčenky se stejným názvem. Synchronizace byla zastavena, aby jedna nepřepsala druhou; vaše místní záznamy zůstávají beze změny. K vyřešení můžete místní kopii přejmenovat - zůstane pak v tomto zařízení odděleně od cloudu - nebo odstranit jednu z obou kopií, v tomto zařízení nebo v cloudu.",
                ["da"] = "Nøgleringen på denne enhed og den i skyen er forskellige nøgleringe med samme navn. Synkroniseringen er stoppet, så den ene ikke overskriver den anden; dine lokale poster er uændrede. For at løse det kan du omdøbe den lokale kopi - så bliver den på denne enhed, adskilt fra skyen - eller slette en af de to kopier, på denne enhed eller i skyen.",
                ["de"] = "Der Schlüsselbund auf diesem Gerät und der in der Cloud sind unterschiedliche Schlüsselbunde mit demselben Namen. Die Synchronisierung wurde gestoppt, damit keiner den anderen überschreibt; Ihre lokalen Einträge sind unverändert. Zum Auflösen können Sie die lokale Kopie umbenennen - sie bleibt dann getrennt von der Cloud auf diesem Gerät - oder eine der beiden Kopien löschen, auf diesem Gerät oder in der Cloud.",
                ["el"] = "Η κλειδοθήκη σε αυτήν τη συσκευή και εκείνη στο cloud είναι διαφορετικές κλειδοθήκες με το ίδιο όνομα. Ο συγχρονισμός σταμάτησε ώστε να μην αντικαταστήσει η μία την άλλη· οι τοπικές καταχωρίσεις σας παραμένουν αμετάβλητες. Για να το επιλύσετε, μπορείτε να μετονομάσετε το τοπικό αντίγραφο - παραμένει τότε σε αυτήν τη συσκευή, ξεχωριστά από το cloud - ή να διαγράψετε ένα από τα δύο αντίγραφα, σε αυτήν τη συσκευή ή στο cloud.",
                ["es"] = "El llavero de este dispositivo y el de la nube son llaveros distintos con el mismo nombre. La sincronización se ha detenido para que ninguno sobrescriba al otro; sus entradas locales no han cambiado. Para resolverlo puede cambiar el nombre de la copia local (se queda en este dispositivo, separada de la nube) o eliminar una de las dos copias, en este dispositivo o en la nube.",
                ["fi"] = "Tämän laitteen avainnippu ja pilvessä oleva avainnippu ovat eri avainnippuja, joilla on sama nimi. Synkronointi pysäytettiin, jotta kumpikaan ei korvaa toista; paikalliset tietueesi ovat ennallaan. Voit ratkaista tilanteen nimeämällä paikallisen kopion uudelleen - se jää tähän laitteeseen erilleen pilvestä - tai poistamalla toisen kopioista, joko tästä laitteesta tai pilvestä.",
                ["fr"] = "Le trousseau de cet appareil et celui du cloud sont deux trousseaux différents portant le même nom. La synchronisation a été arrêtée pour qu'aucun n'écrase l'autre ; vos entrées locales sont inchangées. Pour résoudre ce conflit, vous pouvez renommer la copie locale - elle reste alors sur cet appareil, séparée du cloud - ou supprimer l'une des deux copies, sur cet appareil ou dans le cloud.",
                ["it"] = "Il portachiavi su questo dispositivo e quello nel cloud sono portachiavi diversi con lo stesso nome. La sincronizzazione è stata interrotta affinché nessuno dei due sovrascriva l'altro; le voci locali sono invariate. Per risolvere può rinominare la copia locale - resta così su questo dispositivo, separata dal cloud - oppure eliminare una delle due copie, su questo dispositivo o nel cloud.",
                ["ja"] = "このデバイスのキーチェーンとクラウドのキーチェーンは、同じ名前の別々のキーチェーンです。一方が他方を上書きしないよう同期を停止しました。ローカルの項目は変更されていません。解決するには、ローカルのコピーの名前を変更する（クラウドから切り離してこのデバイスに残ります）か、どちらか一方のコピーを削除してください（このデバイスまたはクラウド）。",
                ["nl"] = "De sleutelbos op dit apparaat en die in de cloud zijn verschillende sleutelbossen met dezelfde naam. De synchronisatie is gestopt zodat ze elkaar niet overschrijven; uw lokale items zijn ongewijzigd. U kunt dit oplossen door de lokale kopie te hernoemen - die blijft dan los van de cloud op dit apparaat staan - of door een van beide kopieën te verwijderen, op dit apparaat of in de cloud.",
                ["no"] = "Nøkkelringen på denne enheten og den i skyen er forskjellige nøkkelringer med samme navn. Synkroniseringen er stoppet slik at den ene ikke overskriver den andre; de lokale oppføringene dine er uendret. For å løse det kan du gi den lokale kopien nytt navn - den blir da værende på denne enheten, atskilt fra skyen - eller slette en av de to kopiene, på denne enheten eller i skyen.",
                ["pl"] = "Pęk kluczy na tym urządzeniu i ten w chmurze to różne pęki kluczy o tej samej nazwie. Synchronizacja została zatrzymana, aby jeden nie nadpisał drugiego; lokalne wpisy pozostają bez zmian. Aby to rozwiązać, możesz zmienić nazwę kopii lokalnej - pozostanie wtedy na tym urządzeniu, oddzielona od chmury - albo usunąć jedną z dwóch kopii, na tym urządzeniu lub w chmurze.",
                ["pt"] = "O porta-chaves neste dispositivo e o da nuvem são porta-chaves diferentes com o mesmo nome. A sincronização foi parada para que nenhum substitua o outro; as suas entradas locais estão inalteradas. Para resolver, pode mudar o nome da cópia local - fica então neste dispositivo, separada da nuvem - ou eliminar uma das duas cópias, neste dispositivo ou na nuvem.",
                ["ru"] = "Связка ключей на этом устройстве и связка в облаке - это разные связки с одинаковым именем. Синхронизация остановлена, чтобы одна не перезаписала другую; ваши локальные записи не изменены. Чтобы решить это, можно переименовать локальную копию - она останется на этом устройстве отдельно от облака - или удалить одну из двух копий, на этом устройстве или в облаке.",
                ["sv"] = "Nyckelringen på den här enheten och den i molnet är olika nyckelringar med samma namn. Synkroniseringen har stoppats så att ingen skriver över den andra; dina lokala poster är oförändrade. Du kan lösa det genom att byta namn på den lokala kopian - den blir då kvar på den här enheten, skild från molnet - eller genom att ta bort en av de två kopiorna, på den här enheten eller i molnet.",
            },
            ["warningmessage_short_generation_conflict"] = new Dictionary<string, string>
            {
                ["en"] = "Sync stopped: this device and the cloud hold different keychains of the same name",
                ["cs"] = "Synchronizace zastavena: v zařízení a v cloudu jsou různé klíčenky stejného názvu",
                ["da"] = "Synkronisering stoppet: enheden og skyen har forskellige nøgleringe med samme navn",
                ["de"] = "Synchronisierung gestoppt: Gerät und Cloud enthalten verschiedene Schlüsselbunde gleichen Namens",
                ["el"] = "Ο συγχρονισμός σταμάτησε: η συσκευή και το cloud έχουν διαφορετικές κλειδοθήκες με το ίδιο όνομα",
                ["es"] = "Sincronización detenida: el dispositivo y la nube tienen llaveros distintos con el mismo nombre",
                ["fi"] = "Synkronointi pysäytetty: laitteessa ja pilvessä on samanniminen mutta eri avainnippu",
                ["fr"] = "Synchronisation arrêtée : l'appareil et le cloud ont des trousseaux différents du même nom",
                ["it"] = "Sincronizzazione interrotta: dispositivo e cloud hanno portachiavi diversi con lo stesso nome",
                ["ja"] = "同期を停止しました: デバイスとクラウドに同名の別のキーチェーンがあります",
                ["nl"] = "Synchronisatie gestopt: apparaat en cloud hebben verschillende sleutelbossen met dezelfde naam",
                ["no"] = "Synkronisering stoppet: enheten og skyen har forskjellige nøkkelringer med samme navn",
                ["pl"] = "Synchronizacja zatrzymana: urządzenie i chmura mają różne pęki kluczy o tej samej nazwie",
                ["pt"] = "Sincronização parada: o dispositivo e a nuvem têm porta-chaves diferentes com o mesmo nome",
                ["ru"] = "Синхронизация остановлена: на устройстве и в облаке разные связки ключей с одним именем",
                ["sv"] = "Synkronisering stoppad: enheten och molnet har olika nyckelringar med samma namn",
            },

            ["generationconflict_rename_menu"] = new Dictionary<string, string>
            {
                ["en"] = "Rename local copy\u2026",
                ["cs"] = "P\u0159ejmenovat m\u00edstn\u00ed kopii\u2026",
                ["da"] = "Omd\u00f8b lokal kopi\u2026",
                ["de"] = "Lokale Kopie umbenennen\u2026",
                ["el"] = "\u039c\u03b5\u03c4\u03bf\u03bd\u03bf\u03bc\u03b1\u03c3\u03af\u03b1 \u03c4\u03bf\u03c0\u03b9\u03ba\u03bf\u03cd \u03b1\u03bd\u03c4\u03b9\u03b3\u03c1\u03ac\u03c6\u03bf\u03c5\u2026",
                ["es"] = "Cambiar el nombre de la copia local\u2026",
                ["fi"] = "Nime\u00e4 paikallinen kopio uudelleen\u2026",
                ["fr"] = "Renommer la copie locale\u2026",
                ["it"] = "Rinomina la copia locale\u2026",
                ["ja"] = "\u30ed\u30fc\u30ab\u30eb\u306e\u30b3\u30d4\u30fc\u306e\u540d\u524d\u3092\u5909\u66f4\u2026",
                ["nl"] = "Lokale kopie hernoemen\u2026",
                ["no"] = "Gi den lokale kopien nytt navn\u2026",
                ["pl"] = "Zmie\u0144 nazw\u0119 kopii lokalnej\u2026",
                ["pt"] = "Mudar o nome da c\u00f3pia local\u2026",
                ["ru"] = "\u041f\u0435\u0440\u0435\u0438\u043c\u0435\u043d\u043e\u0432\u0430\u0442\u044c \u043b\u043e\u043a\u0430\u043b\u044c\u043d\u0443\u044e \u043a\u043e\u043f\u0438\u044e\u2026",
                ["sv"] = "Byt namn p\u00e5 den lokala kopian\u2026",
            },

            ["generationconflict_rename_message"] = new Dictionary<string, string>
            {
                ["en"] = "The local copy is renamed and separated from the cloud. It stays on this device with all its entries and its own password, but is no longer synchronized. The keychain in the cloud is not changed and will be downloaded again under its original name.",
                ["cs"] = "M\u00edstn\u00ed kopie bude p\u0159ejmenov\u00e1na a odd\u011blena od cloudu. Z\u016fstane v tomto za\u0159\u00edzen\u00ed se v\u0161emi z\u00e1znamy a vlastn\u00edm heslem, ale ji\u017e nebude synchronizov\u00e1na. Kl\u00ed\u010denka v cloudu se nezm\u011bn\u00ed a bude znovu sta\u017eena pod p\u016fvodn\u00edm n\u00e1zvem.",
                ["da"] = "Den lokale kopi omd\u00f8bes og adskilles fra skyen. Den bliver p\u00e5 denne enhed med alle poster og sin egen adgangskode, men synkroniseres ikke l\u00e6ngere. N\u00f8gleringen i skyen \u00e6ndres ikke og hentes igen under sit oprindelige navn.",
                ["de"] = "Die lokale Kopie wird umbenannt und von der Cloud getrennt. Sie bleibt mit allen Eintr\u00e4gen und ihrem eigenen Passwort auf diesem Ger\u00e4t, wird aber nicht mehr synchronisiert. Der Schl\u00fcsselbund in der Cloud wird nicht ver\u00e4ndert und unter seinem urspr\u00fcnglichen Namen erneut heruntergeladen.",
                ["el"] = "\u03a4\u03bf \u03c4\u03bf\u03c0\u03b9\u03ba\u03cc \u03b1\u03bd\u03c4\u03af\u03b3\u03c1\u03b1\u03c6\u03bf \u03bc\u03b5\u03c4\u03bf\u03bd\u03bf\u03bc\u03ac\u03b6\u03b5\u03c4\u03b1\u03b9 \u03ba\u03b1\u03b9 \u03b1\u03c0\u03bf\u03c3\u03c5\u03bd\u03b4\u03ad\u03b5\u03c4\u03b1\u03b9 \u03b1\u03c0\u03cc \u03c4\u03bf cloud. \u03a0\u03b1\u03c1\u03b1\u03bc\u03ad\u03bd\u03b5\u03b9 \u03c3\u03b5 \u03b1\u03c5\u03c4\u03ae\u03bd \u03c4\u03b7 \u03c3\u03c5\u03c3\u03ba\u03b5\u03c5\u03ae \u03bc\u03b5 \u03cc\u03bb\u03b5\u03c2 \u03c4\u03b9\u03c2 \u03ba\u03b1\u03c4\u03b1\u03c7\u03c9\u03c1\u03af\u03c3\u03b5\u03b9\u03c2 \u03ba\u03b1\u03b9 \u03c4\u03bf\u03bd \u03b4\u03b9\u03ba\u03cc \u03c4\u03bf\u03c5 \u03ba\u03c9\u03b4\u03b9\u03ba\u03cc, \u03b1\u03bb\u03bb\u03ac \u03b4\u03b5\u03bd \u03c3\u03c5\u03b3\u03c7\u03c1\u03bf\u03bd\u03af\u03b6\u03b5\u03c4\u03b1\u03b9 \u03c0\u03bb\u03ad\u03bf\u03bd. \u0397 \u03ba\u03bb\u03b5\u03b9\u03b4\u03bf\u03b8\u03ae\u03ba\u03b7 \u03c3\u03c4\u03bf cloud \u03b4\u03b5\u03bd \u03b1\u03bb\u03bb\u03ac\u03b6\u03b5\u03b9 \u03ba\u03b1\u03b9 \u03b8\u03b1 \u03bb\u03b7\u03c6\u03b8\u03b5\u03af \u03be\u03b1\u03bd\u03ac \u03bc\u03b5 \u03c4\u03bf \u03b1\u03c1\u03c7\u03b9\u03ba\u03cc \u03c4\u03b7\u03c2 \u03cc\u03bd\u03bf\u03bc\u03b1.",
                ["es"] = "La copia local se renombra y se separa de la nube. Permanece en este dispositivo con todas sus entradas y su propia contrase\u00f1a, pero ya no se sincroniza. El llavero de la nube no se modifica y se volver\u00e1 a descargar con su nombre original.",
                ["fi"] = "Paikallinen kopio nimet\u00e4\u00e4n uudelleen ja irrotetaan pilvest\u00e4. Se s\u00e4ilyy t\u00e4ss\u00e4 laitteessa kaikkine tietueineen ja omalla salasanallaan, mutta sit\u00e4 ei en\u00e4\u00e4 synkronoida. Pilvess\u00e4 olevaa avainnippua ei muuteta, ja se ladataan uudelleen alkuper\u00e4isell\u00e4 nimell\u00e4\u00e4n.",
                ["fr"] = "La copie locale est renomm\u00e9e et s\u00e9par\u00e9e du cloud. Elle reste sur cet appareil avec toutes ses entr\u00e9es et son propre mot de passe, mais n'est plus synchronis\u00e9e. Le trousseau dans le cloud n'est pas modifi\u00e9 et sera de nouveau t\u00e9l\u00e9charg\u00e9 sous son nom d'origine.",
                ["it"] = "La copia locale viene rinominata e separata dal cloud. Resta su questo dispositivo con tutte le sue voci e la sua password, ma non viene pi\u00f9 sincronizzata. Il portachiavi nel cloud non viene modificato e verr\u00e0 scaricato di nuovo con il nome originale.",
                ["ja"] = "ローカルのコピーの名前を変更し、クラウドから切り離します。すべての項目と独自のパスワードとともにこのデバイスに残りますが、同期は行われなくなります。クラウドのキーチェーンは変更されず、元の名前で再びダウンロードされます。",
                ["nl"] = "De lokale kopie wordt hernoemd en losgekoppeld van de cloud. Hij blijft met alle items en zijn eigen wachtwoord op dit apparaat staan, maar wordt niet meer gesynchroniseerd. De sleutelbos in de cloud wordt niet gewijzigd en wordt opnieuw onder zijn oorspronkelijke naam gedownload.",
                ["no"] = "Den lokale kopien f\u00e5r nytt navn og kobles fra skyen. Den blir v\u00e6rende p\u00e5 denne enheten med alle oppf\u00f8ringer og sitt eget passord, men synkroniseres ikke lenger. N\u00f8kkelringen i skyen endres ikke og lastes ned igjen under sitt opprinnelige navn.",
                ["pl"] = "Kopia lokalna zostanie przemianowana i od\u0142\u0105czona od chmury. Pozostanie na tym urz\u0105dzeniu ze wszystkimi wpisami i w\u0142asnym has\u0142em, ale nie b\u0119dzie ju\u017c synchronizowana. P\u0119k kluczy w chmurze nie zostanie zmieniony i zostanie ponownie pobrany pod pierwotn\u0105 nazw\u0105.",
                ["pt"] = "A c\u00f3pia local muda de nome e \u00e9 separada da nuvem. Mant\u00e9m-se neste dispositivo com todas as entradas e a sua pr\u00f3pria palavra-passe, mas deixa de ser sincronizada. O porta-chaves na nuvem n\u00e3o \u00e9 alterado e ser\u00e1 novamente transferido com o nome original.",
                ["ru"] = "\u041b\u043e\u043a\u0430\u043b\u044c\u043d\u0430\u044f \u043a\u043e\u043f\u0438\u044f \u0431\u0443\u0434\u0435\u0442 \u043f\u0435\u0440\u0435\u0438\u043c\u0435\u043d\u043e\u0432\u0430\u043d\u0430 \u0438 \u043e\u0442\u0441\u043e\u0435\u0434\u0438\u043d\u0435\u043d\u0430 \u043e\u0442 \u043e\u0431\u043b\u0430\u043a\u0430. \u041e\u043d\u0430 \u043e\u0441\u0442\u0430\u043d\u0435\u0442\u0441\u044f \u043d\u0430 \u044d\u0442\u043e\u043c \u0443\u0441\u0442\u0440\u043e\u0439\u0441\u0442\u0432\u0435 \u0441\u043e \u0432\u0441\u0435\u043c\u0438 \u0437\u0430\u043f\u0438\u0441\u044f\u043c\u0438 \u0438 \u0441\u043e\u0431\u0441\u0442\u0432\u0435\u043d\u043d\u044b\u043c \u043f\u0430\u0440\u043e\u043b\u0435\u043c, \u043d\u043e \u0431\u043e\u043b\u044c\u0448\u0435 \u043d\u0435 \u0431\u0443\u0434\u0435\u0442 \u0441\u0438\u043d\u0445\u0440\u043e\u043d\u0438\u0437\u0438\u0440\u043e\u0432\u0430\u0442\u044c\u0441\u044f. \u0421\u0432\u044f\u0437\u043a\u0430 \u043a\u043b\u044e\u0447\u0435\u0439 \u0432 \u043e\u0431\u043b\u0430\u043a\u0435 \u043d\u0435 \u0438\u0437\u043c\u0435\u043d\u0438\u0442\u0441\u044f \u0438 \u0431\u0443\u0434\u0435\u0442 \u0437\u0430\u0433\u0440\u0443\u0436\u0435\u043d\u0430 \u0441\u043d\u043e\u0432\u0430 \u043f\u043e\u0434 \u0438\u0441\u0445\u043e\u0434\u043d\u044b\u043c \u0438\u043c\u0435\u043d\u0435\u043c.",
                ["sv"] = "Den lokala kopian byter namn och kopplas loss fr\u00e5n molnet. Den blir kvar p\u00e5 den h\u00e4r enheten med alla poster och sitt eget l\u00f6senord, men synkroniseras inte l\u00e4ngre. Nyckelringen i molnet \u00e4ndras inte och h\u00e4mtas igen under sitt ursprungliga namn.",
            },
            ["generationconflict_rename_done"] = new Dictionary<string, string>
            {
                ["en"] = "The local copy is now called \"{name}\" and is no longer synchronized.",
                ["cs"] = "M\u00edstn\u00ed kopie se nyn\u00ed jmenuje \u201e{name}\u201c a ji\u017e nen\u00ed synchronizov\u00e1na.",
                ["da"] = "Den lokale kopi hedder nu \"{name}\" og synkroniseres ikke l\u00e6ngere.",
                ["de"] = "Die lokale Kopie hei\u00dft jetzt \u201e{name}\u201c und wird nicht mehr synchronisiert.",
                ["el"] = "\u03a4\u03bf \u03c4\u03bf\u03c0\u03b9\u03ba\u03cc \u03b1\u03bd\u03c4\u03af\u03b3\u03c1\u03b1\u03c6\u03bf \u03bf\u03bd\u03bf\u03bc\u03ac\u03b6\u03b5\u03c4\u03b1\u03b9 \u03c0\u03bb\u03ad\u03bf\u03bd \u00ab{name}\u00bb \u03ba\u03b1\u03b9 \u03b4\u03b5\u03bd \u03c3\u03c5\u03b3\u03c7\u03c1\u03bf\u03bd\u03af\u03b6\u03b5\u03c4\u03b1\u03b9 \u03c0\u03b9\u03b1.",
                ["es"] = "La copia local ahora se llama \u00ab{name}\u00bb y ya no se sincroniza.",
                ["fi"] = "Paikallisen kopion nimi on nyt \u201d{name}\u201d, eik\u00e4 sit\u00e4 en\u00e4\u00e4 synkronoida.",
                ["fr"] = "La copie locale s'appelle d\u00e9sormais \u00ab\u202f{name}\u202f\u00bb et n'est plus synchronis\u00e9e.",
                ["it"] = "La copia locale si chiama ora \u00ab{name}\u00bb e non viene pi\u00f9 sincronizzata.",
                ["ja"] = "\u30ed\u30fc\u30ab\u30eb\u306e\u30b3\u30d4\u30fc\u306e\u540d\u524d\u304c\u300c{name}\u300d\u306b\u306a\u308a\u3001\u540c\u671f\u3055\u308c\u306a\u304f\u306a\u308a\u307e\u3057\u305f\u3002",
                ["nl"] = "De lokale kopie heet nu '{name}' en wordt niet meer gesynchroniseerd.",
                ["no"] = "Den lokale kopien heter n\u00e5 \u00ab{name}\u00bb og synkroniseres ikke lenger.",
                ["pl"] = "Kopia lokalna nazywa si\u0119 teraz \u201e{name}\u201d i nie jest ju\u017c synchronizowana.",
                ["pt"] = "A c\u00f3pia local chama-se agora \u00ab{name}\u00bb e deixou de ser sincronizada.",
                ["ru"] = "\u041b\u043e\u043a\u0430\u043b\u044c\u043d\u0430\u044f \u043a\u043e\u043f\u0438\u044f \u0442\u0435\u043f\u0435\u0440\u044c \u043d\u0430\u0437\u044b\u0432\u0430\u0435\u0442\u0441\u044f \u00ab{name}\u00bb \u0438 \u0431\u043e\u043b\u044c\u0448\u0435 \u043d\u0435 \u0441\u0438\u043d\u0445\u0440\u043e\u043d\u0438\u0437\u0438\u0440\u0443\u0435\u0442\u0441\u044f.",
                ["sv"] = "Den lokala kopian heter nu \u201d{name}\u201d och synkroniseras inte l\u00e4ngre.",
            },
            ["generationconflict_rename_failed"] = new Dictionary<string, string>
            {
                ["en"] = "The local copy could not be renamed: {error}",
                ["cs"] = "M\u00edstn\u00ed kopii se nepoda\u0159ilo p\u0159ejmenovat: {error}",
                ["da"] = "Den lokale kopi kunne ikke omd\u00f8bes: {error}",
                ["de"] = "Die lokale Kopie konnte nicht umbenannt werden: {error}",
                ["el"] = "\u0394\u03b5\u03bd \u03ae\u03c4\u03b1\u03bd \u03b4\u03c5\u03bd\u03b1\u03c4\u03ae \u03b7 \u03bc\u03b5\u03c4\u03bf\u03bd\u03bf\u03bc\u03b1\u03c3\u03af\u03b1 \u03c4\u03bf\u03c5 \u03c4\u03bf\u03c0\u03b9\u03ba\u03bf\u03cd \u03b1\u03bd\u03c4\u03b9\u03b3\u03c1\u03ac\u03c6\u03bf\u03c5: {error}",
                ["es"] = "No se ha podido cambiar el nombre de la copia local: {error}",
                ["fi"] = "Paikallisen kopion nimeäminen uudelleen ep\u00e4onnistui: {error}",
                ["fr"] = "Impossible de renommer la copie locale : {error}",
                ["it"] = "Non è stato possibile rinominare la copia locale: {error}",
                ["ja"] = "\u30ed\u30fc\u30ab\u30eb\u306e\u30b3\u30d4\u30fc\u306e\u540d\u524d\u3092\u5909\u66f4\u3067\u304d\u307e\u305b\u3093\u3067\u3057\u305f: {error}",
                ["nl"] = "De lokale kopie kon niet worden hernoemd: {error}",
                ["no"] = "Den lokale kopien kunne ikke f\u00e5 nytt navn: {error}",
                ["pl"] = "Nie uda\u0142o si\u0119 zmieni\u0107 nazwy kopii lokalnej: {error}",
                ["pt"] = "N\u00e3o foi poss\u00edvel mudar o nome da c\u00f3pia local: {error}",
                ["ru"] = "\u041d\u0435 \u0443\u0434\u0430\u043b\u043e\u0441\u044c \u043f\u0435\u0440\u0435\u0438\u043c\u0435\u043d\u043e\u0432\u0430\u0442\u044c \u043b\u043e\u043a\u0430\u043b\u044c\u043d\u0443\u044e \u043a\u043e\u043f\u0438\u044e: {error}",
                ["sv"] = "Det gick inte att byta namn p\u00e5 den lokala kopian: {error}",
            },

            ["warningmessage_license_missing"] = new Dictionary<string, string>
            {
                ["en"] = "Cloud synchronization requires a valid license.",
                ["cs"] = "Synchronizace s cloudem vyžaduje platnou licenci.",
                ["da"] = "Cloudsynkronisering kræver en gyldig licens.",
                ["de"] = "Für die Cloud-Synchronisierung wird eine gültige Lizenz benötigt.",
                ["el"] = "Ο συγχρονισμός cloud απαιτεί έγκυρη άδεια χρήσης.",
                ["es"] = "La sincronización en la nube requiere una licencia válida.",
                ["fi"] = "Pilvisynkronointi edellyttää voimassa olevaa lisenssiä.",
                ["fr"] = "La synchronisation cloud nécessite une licence valide.",
                ["it"] = "La sincronizzazione cloud richiede una licenza valida.",
                ["ja"] = "クラウド同期には有効なライセンスが必要です。",
                ["nl"] = "Voor cloudsynchronisatie is een geldige licentie vereist.",
                ["no"] = "Skysynkronisering krever en gyldig lisens.",
                ["pl"] = "Synchronizacja w chmurze wymaga ważnej licencji.",
                ["pt"] = "A sincronização na nuvem requer uma licença válida.",
                ["ru"] = "Для облачной синхронизации требуется действующая лицензия.",
                ["sv"] = "Molnsynkronisering kräver en giltig licens.",
            },
            ["warningmessage_short_license_missing"] = new Dictionary<string, string>
            {
                ["en"] = "Cloud sync is not available with your current license.",
                ["cs"] = "Synchronizace s cloudem není s vaší aktuální licencí k dispozici.",
                ["da"] = "Cloud-synkronisering er ikke tilgængelig med din nuværende licens.",
                ["de"] = "Cloud-Synchronisierung ist mit der aktuellen Lizenz nicht verfügbar.",
                ["el"] = "Ο συγχρονισμός cloud δεν είναι διαθέσιμος με την τρέχουσα άδειά σας.",
                ["es"] = "La sincronización en la nube no está disponible con su licencia actual.",
                ["fi"] = "Pilvisynkronointi ei ole käytettävissä nykyisellä lisenssilläsi.",
                ["fr"] = "La synchronisation cloud n'est pas disponible avec votre licence actuelle.",
                ["it"] = "La sincronizzazione cloud non è disponibile con la licenza attuale.",
                ["ja"] = "現在のライセンスではクラウド同期を利用できません。",
                ["nl"] = "Cloudsynchronisatie is niet beschikbaar met uw huidige licentie.",
                ["no"] = "Skysynkronisering er ikke tilgjengelig med din nåværende lisens.",
                ["pl"] = "Synchronizacja w chmurze nie jest dostępna w bieżącej licencji.",
                ["pt"] = "A sincronização na nuvem não está disponível com a sua licença atual.",
                ["ru"] = "Облачная синхронизация недоступна с вашей текущей лицензией.",
                ["sv"] = "Molnsynkronisering är inte tillgänglig med din nuvarande licens.",
            },

            // Cloud sync info file name
            ["syncadvicefile_name"] = new Dictionary<string, string>
            {
                ["en"] = "_Please do not modify or delete any of the filesync files required for cloud synchronization.txt",
                ["de"] = "_Bitte keine der für die Cloud-Synchronisierung nötigen filesync Dateien verändern oder löschen.txt",
                ["es"] = "_Por favor no modifique ni elimine los archivos filesync necesarios para la sincronización en la nube.txt",
                ["fr"] = "_Veuillez ne pas modifier ni supprimer les fichiers filesync nécessaires à la synchronisation cloud.txt",
                ["it"] = "_Si prega di non modificare o eliminare i file filesync necessari per la sincronizzazione cloud.txt",
                ["nl"] = "_Wijzig of verwijder geen van de filesync-bestanden die nodig zijn voor de cloudsynchronisatie.txt",
                ["pt"] = "_Por favor não modifique nem apague os ficheiros filesync necessários para a sincronização na nuvem.txt",
                ["pl"] = "_Prosimy nie modyfikować ani nie usuwać plików filesync wymaganych do synchronizacji w chmurze.txt",
                ["ru"] = "_Пожалуйста, не изменяйте и не удаляйте файлы filesync, необходимые для облачной синхронизации.txt",
                ["cs"] = "_Neupravujte ani nemažte soubory filesync potřebné pro cloudovou synchronizaci.txt",
                ["da"] = "_Undlad venligst at ændre eller slette de filesync-filer, der er nødvendige for cloud-synkroniseringen.txt",
                ["fi"] = "_Älä muokkaa tai poista pilvisynkronointiin tarvittavia filesync-tiedostoja.txt",
                ["el"] = "_Παρακαλούμε μην τροποποιείτε και μην διαγράφετε τα αρχεία filesync που απαιτούνται για τον συγχρονισμό στο cloud.txt",
                ["ja"] = "_クラウド同期に必要なfilesyncファイルを変更または削除しないでください.txt",
                ["no"] = "_Vennligst ikke endre eller slett filesync-filene som trengs for skysynkroniseringen.txt",
                ["sv"] = "_Vänligen ändra eller radera inte de filesync-filer som behövs för molnsynkroniseringen.txt",
            },
        };
    }
}
