/*
 * Holds per-profile settings with built-in defaults and stores them in one XML file alongside
 * window geometry. `UIManager.Wczytaj` must run before `Zapisz`. It reads the file with short
 * retries and restores it from the `.bak` copy when the file is missing. It then repairs every
 * loaded profile through `UzupelnijBraki` and only then allows saving. `Zapisz` writes to a `.tmp`
 * file and swaps it in, which moves the previous file to `.bak`. `UstawieniaAplikacji.Aktywny`
 * picks the working profile by name and creates a default one when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TowarySlaboRotujace.Dane;
using TowarySlaboRotujace.Serwis;

namespace TowarySlaboRotujace.UI_UserSettings
{
    /// <summary>
    /// Profil ustawień analizy towarów słabo rotujących.
    /// Hasła są przechowywane w postaci zaszyfrowanej.
    /// </summary>
    public class Profil
    {
        /// <summary>Okres wstępnie wybrany przy pierwszym uruchomieniu = ujęcie roczne.</summary>
        public const int DomyslnyOkresDni = 365;

        /// <summary>Domyślny próg „wolno rotujący” — pół roku; wartość edytowalna w ustawieniach.</summary>
        public const int DomyslnyProgWolnyDni = 180;

        /// <summary>Domyślny próg „bardzo wolno rotujący” — rok; wartość edytowalna w ustawieniach.</summary>
        public const int DomyslnyProgBardzoWolnyDni = 365;

        /// <summary>Bufor bezpieczeństwa domyślnie proponowany przy planowaniu minimum (dni).</summary>
        public const int DomyslnyBuforDni = 7;

        /// <summary>Czas dostawy domyślnie proponowany, gdy kartoteka go nie zawiera (dni).</summary>
        public const int DomyslnyCzasDostawyDni = 7;

        /// <summary>
        /// The profile name acts as its identity: `Aktywny` matches it exactly against
        /// `AktywnyProfilNazwa`, `CzyIstniejeProfil` compares it ignoring case, and `ToString`
        /// shows it in lists.
        /// </summary>
        public string NazwaProfilu { get; set; } = "Domyślny";

        // połączenie z serwerem SQL Subiekta
        public string MSSQL_Adres { get; set; } = @"(local)\INSERTGT";
        public bool MSSQL_Autentykacja { get; set; } = true;
        public string MSSQL_User { get; set; } = "sa";

        /// <summary>
        /// Not serialized; only `MSSQL_PasswordEnc` reaches the XML. Each get calls `Odszyfruj` on
        /// the stored field and each set replaces the field with the `Zaszyfruj` result.
        /// </summary>
        [XmlIgnore] public string MSSQL_Password
		{
            get { return SzyfrowanieHasla.Odszyfruj(MSSQL_PasswordEnc); }
            set { MSSQL_PasswordEnc = SzyfrowanieHasla.Zaszyfruj(value); }
        }

        /// <summary>
        /// The serialized counterpart read by `MSSQL_Password`; `UzupelnijBraki` turns a null here
        /// into an empty string.
        /// </summary>
        public string MSSQL_PasswordEnc { get; set; } = "";
        public bool MSSQL_SkonfigurowanoPolaczenie { get; set; } = false;

        // logowanie operatora sfery (Subiekt GT)
        public string ERP_Podmiot { get; set; } = "";
        public string ERP_Operator { get; set; } = "";

        /// <summary>
        /// Same pattern as the SQL password: the XML holds only `ERP_OperatorHasloEnc`, and every
        /// access goes through `SzyfrowanieHasla`.
        /// </summary>
        [XmlIgnore] public string ERP_OperatorHaslo
		{
            get { return SzyfrowanieHasla.Odszyfruj(ERP_OperatorHasloEnc); }
            set { ERP_OperatorHasloEnc = SzyfrowanieHasla.Zaszyfruj(value); }
        }

        public string ERP_OperatorHasloEnc { get; set; } = "";

        // licencja
        public string Licencja_NIP { get; set; } = "demo";
        public string Licencja_Klucz { get; set; } = "demo";

        // analiza
        public int Analiza_LimitCzasuSek { get; set; } = BazaSubiekta.DomyslnyLimitSek;
        public int Analiza_OkresDni { get; set; } = DomyslnyOkresDni;
        public int Analiza_MagazynId { get; set; } = -1;    // -1 = brak
        public int Analiza_GrupaId { get; set; } = -1;      // -1 = brak
        public bool Analiza_TylkoZeStanem { get; set; } = true;
        public bool Analiza_WszystkieRodzaje { get; set; } = false;
        public bool Analiza_RotacjaZRw { get; set; } = false;
        /// <summary>
        /// Starts as null and `UzupelnijBraki` leaves it alone, so code reading the hidden columns
        /// must accept a null list.
        /// </summary>
        public List<string> Analiza_UkryteKolumny { get; set; } = null;

        /// <summary>Próg (dni) kategorii „wolno rotujący”; drugi próg — „bardzo wolno rotujący”.</summary>
        public int Analiza_ProgWolnyDni { get; set; } = DomyslnyProgWolnyDni;
        public int Analiza_ProgBardzoWolnyDni { get; set; } = DomyslnyProgBardzoWolnyDni;
        public int Analiza_TypWykresu { get; set; } = 0;   // 0-3

        // minimalizacja zapasów
        public int MinOpt_BuforDni { get; set; } = DomyslnyBuforDni;
        public int MinOpt_CzasDostawyDomyslnyDni { get; set; } = DomyslnyCzasDostawyDni;
        public bool MinOpt_ZaokraglajWGore { get; set; } = true;

        /// <summary>
        /// `XmlSerializer` needs a public parameterless constructor, both in `Wczytaj` and in
        /// `Klonuj`.
        /// </summary>
        public Profil()
        {
            
        }

        /// <summary>Uzupełnia braki wartości (np. plik zapisany starsza wersją).</summary>
        public void UzupelnijBraki()
        {
            // Also catches a name made only of whitespace, not just null or empty.
            if (string.IsNullOrWhiteSpace(NazwaProfilu))
            {
                NazwaProfilu = "Domyślny";
            }

            if (MSSQL_Adres is null)
			{
                MSSQL_Adres = "";
            }

            if (MSSQL_User is null)
			{
                MSSQL_User = "";
            }

            if (MSSQL_PasswordEnc is null)
			{
                MSSQL_PasswordEnc = "";
            }

            if (ERP_Podmiot is null)
			{
                ERP_Podmiot = "";
            }

            if (ERP_Operator is null)
			{
                ERP_Operator = "";
            }

            if (ERP_OperatorHasloEnc is null)
			{
                ERP_OperatorHasloEnc = "";
            }

            if (Licencja_NIP is null)
			{
                Licencja_NIP = "demo";
            }

            if (Licencja_Klucz is null)
			{
                Licencja_Klucz = "demo";
            }

            // A limit of zero or less would be meaningless for a query, so it falls back to
            // `BazaSubiekta.DomyslnyLimitSek`.
            if (Analiza_LimitCzasuSek <= 0)
			{
                Analiza_LimitCzasuSek = BazaSubiekta.DomyslnyLimitSek;
            }

            if (Analiza_OkresDni <= 0)
			{
                Analiza_OkresDni = DomyslnyOkresDni;
            }

            if (Analiza_ProgWolnyDni <= 0)
			{
                Analiza_ProgWolnyDni = DomyslnyProgWolnyDni;
            }

            // Runs after the first threshold was repaired, so the very-slow threshold always ends
            // above the slow one. Example: slow=400 and very slow=365 gives max(365, 401) = 401;
            // slow=100 and very slow=50 gives 365.
            if (Analiza_ProgBardzoWolnyDni <= Analiza_ProgWolnyDni)
			{
                Analiza_ProgBardzoWolnyDni = Math.Max(DomyslnyProgBardzoWolnyDni, Analiza_ProgWolnyDni + 1);
            }

            // Only chart types 0 to 3 exist; any other stored number is reset to 0.
            if (Analiza_TypWykresu < 0 || Analiza_TypWykresu > 3)
			{
                Analiza_TypWykresu = 0;
            }

            // A buffer of 0 days is allowed, unlike the other day values; only negative numbers
            // are reset.
            if (MinOpt_BuforDni < 0)
			{
                MinOpt_BuforDni = DomyslnyBuforDni;
            }

            if (MinOpt_CzasDostawyDomyslnyDni <= 0)
			{
                MinOpt_CzasDostawyDomyslnyDni = DomyslnyCzasDostawyDni;
            }
        }

        /// <summary>Klon przez serializację XML.</summary>
        public Profil Klonuj()
        {
            // Deep copy by round-tripping through XML, so only serialized properties are copied.
            // The encrypted password fields go along, so the clone's password getters return the
            // same values.
            XmlSerializer ser = new XmlSerializer(typeof(Profil));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.Serialize(ms, this);
                // The stream has to be rewound after writing; otherwise `Deserialize` would start
                // at the end and fail.
                ms.Position = 0;
                return (Profil)ser.Deserialize(ms);
            }
        }

        public override string ToString()
        {
            return NazwaProfilu;
        }
    }

    /// <summary>Menedżer pliku ustawień Ustawienia.xml.</summary>
    public static class UIManager
	{
        /// <summary>
        /// Fixed once at class initialization from `UstawieniaGlobalne.FolderUstawienUI`.
        /// </summary>
        private static string LocalPath = Path.Combine(UstawieniaGlobalne.FolderUstawienUI, "Ustawienia.xml");

        /// <summary>
        /// Holds defaults until `Wczytaj` replaces the whole object. Code holding the old reference
        /// will not see the loaded data.
        /// </summary>
        public static UstawieniaAplikacji Ustawienia = new UstawieniaAplikacji();

        /// <summary>Ostrzeżenie z ostatniego wczytywania (plik przywrócony z kopii .bak).</summary>
        public static string OstatnieOstrzezenieWczytania { get; private set; }

        /// <summary>True, gdy ostatnie wczytywanie na nowo utworzyło plik ustawień (pierwsze uruchomienie).</summary>
        public static bool PierwszeUruchomienie { get; private set; }

        /// <summary>Ścieżka pliku ustawień — informacyjnie dla ekranu błędu.</summary>
        public static string SciezkaPliku { get { return LocalPath; } }

        /// <summary>
        /// Set only after `Wczytaj` has read the file or confirmed a first run. While it is false,
        /// `Zapisz` refuses to write, so defaults never overwrite a file that could not be read.
        /// </summary>
        private static bool _znanaZawartoscPliku = false;

        /// <summary>Zapisuje ustawienia do pliku; false, gdy zapis się nie udał (przyczyna w logu).</summary>
        public static bool Zapisz()
        {
            if (!_znanaZawartoscPliku)
            {
                Loguj("Pominięto zapis ustawień: nie udało się wcześniej wczytać pliku, więc zapis nadpisałby istniejącą konfigurację pustymi danymi. Zamknij program i sprawdź plik: " + LocalPath, ERodzajInfo.Blad);
                return false;
            }

            // Exceptions other than `IOException` (for example a serializer error or denied
            // access) are not caught here and reach the caller.
            XmlSerializer ser = new XmlSerializer(typeof(UstawieniaAplikacji));

            // zapis atomowy przez plik tymczasowy; poprzednia wersja trafia do kopii .bak
            Directory.CreateDirectory(Path.GetDirectoryName(LocalPath));
            // The `.tmp` file takes the new content; `.bak` receives the previous file and is the
            // source `Wczytaj` restores from.
            string tmp = LocalPath + ".tmp";
            string bak = LocalPath + ".bak";

            // Attempt counter: the first four `IOException`s wait 100 ms and retry, and the fifth
            // reaches the logging branch. That gives at most five attempts and about 400 ms of
            // waiting.
            int proba = 1;
            while (true)
            {
                try
                {
                    // `FileMode.Create` truncates any leftover `.tmp` from an earlier failed run.
                    // `FileShare.None` keeps others out while writing.
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        ser.Serialize(fs, Ustawienia);
                    }
                    if (File.Exists(LocalPath))
                    {
                        // Replaces the settings file with the `.tmp` file and keeps the former
                        // content as `.bak`, so an interrupted save leaves either the old or the
                        // new file.
                        File.Replace(tmp, LocalPath, bak, true);
                    }
                    else
                    {
                        // On the first save there is no target file, which `File.Replace`
                        // requires, so the `.tmp` file is simply renamed.
                        File.Move(tmp, LocalPath);
                    }
                    break;
                }
                catch (IOException) when (proba < 5)
                {
                    System.Threading.Thread.Sleep(100);
                    ++proba;
                }
                catch (IOException ex)
                {
                    // Removes the `.tmp` file so it is not left behind; a failure during this
                    // cleanup is ignored, because the save is already reported as failed.
                    Loguj("Nie udało się zapisać ustawień (plik zajęty): " + ex.Message, ERodzajInfo.Blad);
                    try
                    {
                        if (File.Exists(tmp))
                        {
                            File.Delete(tmp);
                        }
                    }
                    catch
                    {
                    }
                    return false;
                }
            }
            return true;
        }

        public static void Wczytaj()
        {
            // Everything is reset first, so if an exception escapes below, `Zapisz` stays blocked
            // and no stale warning or first-run flag remains.
            _znanaZawartoscPliku = false;
            OstatnieOstrzezenieWczytania = null;
            PierwszeUruchomienie = false;
            XmlSerializer ser = new XmlSerializer(typeof(UstawieniaAplikacji));
            string bak = LocalPath + ".bak";

            bool przywrocono = false;
            // One counter serves both the waits for a missing file and the retries on a locked
            // file.
            for (int proba = 1; ; ++proba)
            {
                if (!File.Exists(LocalPath))
                {
                    // Pierwsze uruchomienie = brak pliku i brak kopii .bak to NORMALNE,
                    // nie awaria: tworzymy świeże ustawienia z domyślnymi wartościami.
                    // Bez kopii .bak stan jest definitywny (nie powtarzamy retry).
                    if (!File.Exists(bak))
                    {
                        // Neither the file nor `.bak` exists: treated as a first run with
                        // defaults, and saving is allowed at once.
                        Ustawienia = new UstawieniaAplikacji();
                        _znanaZawartoscPliku = true;
                        PierwszeUruchomienie = true;
                        return;
                    }

                    // przelotny zanik pliku: krótkie retry, zanim plik zostanie
                    // przywrócony z kopii .bak
                    if (proba < 10)
                    {
                        // Up to nine waits of 150 ms (about 1.35 s), in case the file only
                        // vanished during another program's replace, before falling back to
                        // `.bak`.
                        System.Threading.Thread.Sleep(150);
                        continue;
                    }

                    // After a restore the counter is already at 10 or more, so if the file is
                    // missing again the method throws instead of looping forever.
                    if (przywrocono)
                    {
                        throw new FileNotFoundException("Plik ustawień znika mimo przywrócenia z kopii zapasowej (" + bak + "). Zamknij inne uruchomione kopie programu i sprawdź, czy antywirus lub synchronizacja nie usuwa tego pliku.", LocalPath);
                    }

                    try
                    {
                        // `overwrite` is false: if the file reappears at this moment the copy
                        // throws, which is reported as a failed restore.
                        File.Copy(bak, LocalPath, false);
                    }
                    catch (Exception kopiaEx)
                    {
                        throw new FileNotFoundException("Plik ustawień nie istnieje, a nie udało się przywrócić go z kopii zapasowej (" + bak + "): " + kopiaEx.Message + ". Przywróć plik z kopii ręcznie albo zamknij inne uruchomione kopie programu i spróbuj ponownie.", LocalPath);
                    }

                    przywrocono = true;
                    // The warning is kept in `OstatnieOstrzezenieWczytania` for the caller to
                    // show, and it is also written to the log.
                    OstatnieOstrzezenieWczytania = "Plik ustawień " + LocalPath + " nie istniał — przywrócono go z kopii zapasowej (" + bak + "). Sprawdź w programie, czy profile i ustawienia są aktualne.";
                    Loguj(OstatnieOstrzezenieWczytania, ERodzajInfo.Ostrzezenie);
                    continue;
                }

                // An `IOException` while reading is retried every 150 ms while the counter is
                // below 10. Later ones, and any other exception such as malformed XML, propagate
                // and leave `_znanaZawartoscPliku` false.
                try
                {
                    // `FileShare.Read` lets other readers open the file at the same time but
                    // blocks writers during the read.
                    using (FileStream fs = new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        Ustawienia = (UstawieniaAplikacji)ser.Deserialize(fs);
                    }

                    // Each loaded profile is normalized, so missing or invalid values from older
                    // files are repaired before use.
                    if (Ustawienia.Profile is not null)
                    {
                        foreach (Profil profil in Ustawienia.Profile)
                        {
                            profil.UzupelnijBraki();
                        }
                    }

                    // Marked only after deserialization and repair have both succeeded.
                    _znanaZawartoscPliku = true;
                    break; // wczytany
                }
                catch (IOException) when (proba < 10)
                {
                    // plik istnieje, ale jest chwilowo zajęty (inna kopia programu, antywirus) — krótkie retry
                    System.Threading.Thread.Sleep(150);
                }
            }
        }

        /// <summary>
        /// Swallows every exception, so a logging failure never breaks loading or saving; the
        /// default kind is `Blad`.
        /// </summary>
        private static void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Blad)
        {
            try
            {
                // Each call creates its own `PlikLog` under `UstawieniaGlobalne.SciezkaLogow` with
                // the name "ustawienia".
                new PlikLog(UstawieniaGlobalne.SciezkaLogow, "ustawienia").Loguj(wiadomosc, rodzaj);
            }
            catch
            {
            }
        }
    }

    /// <summary>Ustawienia aplikacji z listą profili.</summary>
    public class UstawieniaAplikacji
	{
        public List<Profil> Profile { get; set; }

        public string AktywnyProfilNazwa { get; set; }

        /// <summary>
        /// Not serialized; only `AktywnyProfilNazwa` is stored. Reading it can change state: it
        /// creates the list, adds a default profile and rewrites the name.
        /// </summary>
        [XmlIgnore]
        public Profil Aktywny
		{
            get
			{
                if (Profile is null)
				{
                    Profile = new List<Profil>();
                }

                if (Profile.Count == 0)
				{
                    Profile.Add(new Profil { NazwaProfilu = "Domyślny" });
                }

                // Case-sensitive comparison; if names repeat, the first match wins.
                Profil aktywny = Profile.FirstOrDefault(x => x.NazwaProfilu == AktywnyProfilNazwa);
                if (aktywny is null)
				{
                    // Example: the stored name is "Stary" but no profile has it, so the first
                    // profile is used and its name becomes the active one.
                    aktywny = Profile[0];
                    AktywnyProfilNazwa = aktywny.NazwaProfilu;
                }

                return aktywny;
            }
        }

        // geometria okna — ustawienia systemowe, nie profilowe
        public double Window_posY { get; set; }
        public double Window_posX { get; set; }
        public double Window_width { get; set; }
        public double Window_height { get; set; }
        public bool Window_StateMaxim { get; set; }

        /// <summary>
        /// `XmlSerializer` also calls this constructor, so an XML file without these elements keeps
        /// the empty list and the default name.
        /// </summary>
        public UstawieniaAplikacji()
        {
            Profile = new List<Profil>();
            AktywnyProfilNazwa = "Domyślny";
        }

        /// <summary>Sprawdza, czy istnieje profil o podanej nazwie (bez rozróżniania wielkości liter).</summary>
        public bool CzyIstniejeProfil(string nazwa)
        {
            if (Profile is null)
            {
                return false;
            }

            // Ignores case, unlike `Aktywny`: "domyślny" counts as existing here, but `Aktywny`
            // would not select it for "Domyślny".
            return Profile.Any(x => string.Equals(x.NazwaProfilu, nazwa, StringComparison.OrdinalIgnoreCase));
        }
    }
}
