/*
 * Lists candidate databases on a server, reads one database's metadata and own-company name into
 * InfoPodmiotu, and turns exceptions into Polish user messages. ListaPodmiotow connects without a
 * database and filters the server's list. PobierzInfoPodmiotu runs a single query through
 * BazaSubiekta.WykonajTabele, passes each column through Tekst, and rejects a database with no
 * own-company row. OpiszBlad only reads the settings to fill in server, database and user names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace TowarySlaboRotujace.Dane
{
    /// <summary>
    /// Result holder filled by PobierzInfoPodmiotu. There, every text field read from the query is
    /// trimmed and never null.
    /// </summary>
    public class InfoPodmiotu
    {
        public string Baza { get; set; }            // nazwa bazy na serwerze
        public string NazwaSkrocona { get; set; }   // adr_Nazwa
        public string NazwaPelna { get; set; }      // adr_NazwaPelna
        public string NIP { get; set; }
        public string Miejscowosc { get; set; }
        public string WersjaGT { get; set; }        // wartość extended property 'nwer'
        public string WersjaBazy { get; set; }      // wartość extended property 'wer'
        public bool CzyPodmiotInsERT { get; set; } // extended property 'inspdm' = 'true'

        /// <summary>Najlepsza dostępna nazwa do wyświetlenia przy wyborze podmiotu.</summary>
        public string NazwaDoTytulu
        {
            // Falls back only when the short name is blank, and then takes the full name whenever
            // it is not null, even if it is empty. When filled by PobierzInfoPodmiotu, NazwaPelna
            // is never null, so the chain stops at the full name.
            get { return string.IsNullOrWhiteSpace(NazwaSkrocona) ? (NazwaPelna ?? Baza ?? "") : NazwaSkrocona; }
        }
    }

    public static class PolaczenieSubiekta
    {
        /// <summary>
        /// Sent as the application name in every connection string that DanePolaczenia builds.
        /// </summary>
        public const string NazwaAplikacji = "Subiekt GT - Towary słabo rotujące";
        // Metadane podmiotu (właściwości rozszerzone bazy) oraz dane własnej firmy z adr__Ewid w jednym zapytaniu;
        // LEFT JOIN do jednowierszowej tabeli sprawia, że wiersz wraca także przy braku adresu.
        private const string SqlInfoPodmiotu = @"
SELECT
    (SELECT CONVERT(varchar(50), value)  FROM sys.extended_properties WHERE class = 0 AND name = 'nwer')   AS nwer,
    (SELECT CONVERT(varchar(50), value)  FROM sys.extended_properties WHERE class = 0 AND name = 'wer')    AS wer,
    (SELECT CONVERT(varchar(50), value)  FROM sys.extended_properties WHERE class = 0 AND name = 'inspdm') AS inspdm,
    a.adr_Nazwa, a.adr_NazwaPelna, a.adr_NIP, a.adr_Miejscowosc
FROM (SELECT 1 AS x) d
LEFT JOIN (SELECT TOP 1 adr_Nazwa, adr_NazwaPelna, adr_NIP, adr_Miejscowosc
           FROM dbo.adr__Ewid WHERE adr_TypAdresu = 8 ORDER BY adr_Id) a ON 1 = 1";

        /// <summary>Lista baz na serwerze z pominięciem baz systemowych i baz innych programów.</summary>
        public static List<string> ListaPodmiotow(DanePolaczenia dane)
        {
            List<string> nazwyBaz = new List<string>();
            // Uses a copy of the settings without a database, so the list comes from the login's
            // default database. A wrong Baza in the settings therefore cannot block the listing.
            DanePolaczenia daneBezBazy = new DanePolaczenia {
                Serwer = dane.Serwer, AutentykacjaWindows = dane.AutentykacjaWindows,
                Uzytkownik = dane.Uzytkownik, Haslo = dane.Haslo, Baza = null
            };
            using (SqlConnection conn = new SqlConnection(daneBezBazy.ConnectionString()))
            {
                conn.Open();
                // The Databases schema collection gives one row per database, with its name in
                // database_name.
                using (DataTable bazy = conn.GetSchema("Databases"))
                {
                    foreach (DataRow r in bazy.Rows)
                    {
                        string nazwa = r["database_name"] as string;
                        if (string.IsNullOrEmpty(nazwa)) continue;
                        // Names in BazyPomijane are matched exactly and case-sensitively. The
                        // prefixes below are also compared ordinally.
                        if (BazyPomijane.Contains(nazwa)) continue;
                        if (PrefiksyPomijane.Any(p => nazwa.StartsWith(p, StringComparison.Ordinal))) continue;
                        nazwyBaz.Add(nazwa);
                    }
                }
            }
            // Sorted without regard to case, so "abc" and "ABC" end up next to each other whatever
            // order the server used.
            nazwyBaz.Sort(StringComparer.OrdinalIgnoreCase);
            return nazwyBaz;
        }

        private static readonly string[] BazyPomijane = { "master", "tempdb", "model", "msdb", "InsERT_Launcher" };
        private static readonly string[] PrefiksyPomijane = { "Nexo_", "eLinker_" };

        /// <summary>
        /// Informacje o podmiocie: wersja GT z 'nwer', wersja bazy z 'wer',
        /// nazwa firmy z adr__Ewid (adres własny, typ = 8).
        /// </summary>
        public static InfoPodmiotu PobierzInfoPodmiotu(DanePolaczenia dane)
        {
            // Checked first, because without a database the query would run in the login's default
            // database.
            if (string.IsNullOrWhiteSpace(dane.Baza))
                throw new ArgumentException("Nie wskazano podmiotu (bazy).");

            // The query has no parameters and a 30-second limit instead of the default 120.
            DataTable t = BazaSubiekta.WykonajTabele(dane, SqlInfoPodmiotu, null, 30);
            // The query selects from a one-row derived table, so this only guards against an
            // unexpected empty result.
            if (t.Rows.Count == 0) throw new InvalidOperationException("Baza nie zwróciła danych podmiotu.");
            DataRow wiersz = t.Rows[0];

            InfoPodmiotu info = new InfoPodmiotu();
            info.Baza = dane.Baza;
            info.WersjaGT = Tekst(wiersz["nwer"]);
            info.WersjaBazy = Tekst(wiersz["wer"]);
            // Only the text "true", in any letter case, counts. A missing property reads as empty
            // and gives false.
            info.CzyPodmiotInsERT = string.Equals(Tekst(wiersz["inspdm"]), "true", StringComparison.OrdinalIgnoreCase);
            info.NazwaSkrocona = Tekst(wiersz["adr_Nazwa"]);
            info.NazwaPelna = Tekst(wiersz["adr_NazwaPelna"]);
            info.NIP = Tekst(wiersz["adr_NIP"]);
            info.Miejscowosc = Tekst(wiersz["adr_Miejscowosc"]);

            // Both names being NULL means the LEFT JOIN found no own-company address. The check
            // uses the raw DBNull values, so an empty-string name still passes.
            if (wiersz["adr_NazwaPelna"] == DBNull.Value && wiersz["adr_Nazwa"] == DBNull.Value)
                throw new InvalidOperationException("Baza „" + dane.Baza + "” nie zawiera danych własnej firmy (adr__Ewid) — to nie wygląda na bazę podmiotu Subiekta GT.");

            return info;
        }

        private static string Tekst(object o)
        {
            // Null and DBNull both become an empty string. Any other value is converted to text
            // and trimmed.
            return o == null || o == DBNull.Value ? "" : Convert.ToString(o).Trim();
        }

        /// <summary>Zamienia wyjątek z warstwy bazy na zrozumiały komunikat po polsku (typowe przyczyny połączenia z SQL Server).</summary>
        public static string OpiszBlad(Exception ex, DanePolaczenia dane)
        {
            // Null settings are allowed and give empty names. With Windows authentication the user
            // stays empty, and the messages below show "Windows" in its place.
            string server = dane != null ? (dane.Serwer ?? "") : "";
            string baza = dane != null ? (dane.Baza ?? "") : "";
            string user = dane != null && !dane.AutentykacjaWindows ? (dane.Uzytkownik ?? "") : "";

            // Only the first inner exception of an AggregateException is described, for example
            // when a task from WykonajTabeleAsync is waited on.
            if (ex is AggregateException agg && agg.InnerExceptions.Count > 0) ex = agg.InnerExceptions[0];

            if (ex is SqlException sql)
            {
                // Error numbers are grouped by the message they produce: login rejected, database
                // not openable, default database unavailable, missing table, timeout, no
                // connection, or missing read rights.
                switch (sql.Number)
                {
                    case 18456:
                    case 18452:
                    case 18461:
                        // The SQL-login message is used when the settings are null or use SQL
                        // authentication. Otherwise the Windows-account message is used.
                        if (dane == null || !dane.AutentykacjaWindows)
                            return "Serwer SQL odrzucił logowanie użytkownika „" + user + "”.\n\nSprawdź nazwę użytkownika i hasło. Jeżeli hasło zawiera polskie znaki lub spacje, wpisz je ponownie.";
                        return "Serwer SQL „" + server + "” nie przyjął logowania Windows dla bieżącego konta.\n\nWyłącz „Autentykacja Windows” i podaj użytkownika SQL (np. sa) albo poproś administratora o nadanie temu kontu dostępu do serwera.";
                    case 4060:
                        return "Nie można otworzyć bazy „" + baza + "”.\n\nBaza nie istnieje na tym serwerze albo konto „" + (user == "" ? "Windows" : user) + "” nie ma do niej dostępu. Wystarczy rola tylko do odczytu (db_datareader).";
                    case 4064:
                        return "Domyślna baza konta SQL „" + (user == "" ? "Windows" : user) + "” na serwerze „" + server + "” jest niedostępna.\n\nPoproś administratora o zmianę domyślnej bazy tego konta (np. na bazę podmiotu) albo użyj innego konta.";
                    case 208:
                        return "Baza „" + baza + "” nie wygląda na bazę podmiotu Subiekta GT — brak wymaganej tabeli.\n\nWybierz z listy bazę podmiotu (zwykle nazwa firmy), a nie bazę innego programu.";
                    case -2:
                        return "Serwer SQL „" + server + "” nie odpowiedział w limicie czasu, więc program przerwał czekanie. To nie jest błąd programu.\n\nSkąd to się bierze: serwer jest przeciążony albo dopiero się uruchamia, połączenie sieciowe jest wolne (VPN, Wi-Fi, oddział przez internet) albo zapora przepuszcza połączenie dopiero po chwili.\n\nCo zrobić samodzielnie: spróbuj ponownie za chwilę; jeżeli dotyczy to liczenia listy, zwiększ limit w Ustawieniach (Ogólne, „Limit czasu zapytania (s)”) albo zawęź okres; jeżeli powtarza się przy każdym łączeniu, sprawdź z administratorem, czy usługa SQL Server działa i czy nie jest obciążona.";
                    case 2:
                    case 26:
                    case 40:
                    case 53:
                    case 64:
                    case 233:
                    case 1231:
                    case 1232:
                    case 10060:
                    case 10061:
                    case 11001:
                    case 17142:
                        return "Nie można nawiązać połączenia z serwerem SQL „" + server + "”.\n\nSprawdź, czy adres serwera jest poprawny (np. NAZWA-KOMPUTERA\\INSERTGT), czy usługa SQL Server jest uruchomiona i czy nie blokuje jej zapora sieciowa.";
                    case 297:
                    case 230:
                    case 229:
                    case 262:
                        return "Konto SQL nie ma uprawnień do odczytu danych podmiotu „" + baza + "”.\n\nPoproś administratora o nadanie temu kontu roli db_datareader (tylko odczyt) w tej bazie.";
                    default:
                        // Unlisted numbers fall back to the server's own message. A message
                        // containing "network-related" or "sieci", in any letter case, still gets
                        // the connection text.
                        string komunikat = sql.Message ?? "";
                        if (komunikat.IndexOf("network-related", StringComparison.OrdinalIgnoreCase) >= 0 || komunikat.IndexOf("sieci", StringComparison.OrdinalIgnoreCase) >= 0)
                            return "Nie można nawiązać połączenia z serwerem SQL „" + server + "”.\n\nSprawdź adres serwera, czy usługa SQL Server działa i czy nie blokuje jej zapora sieciowa.";
                        return "Serwer SQL zgłosił błąd (" + sql.Number + "):\n" + komunikat;
                }
            }
            // Exceptions that are not SqlException are matched by type in this order.
            // ArgumentOutOfRangeException is excluded from the bad-address message.
            if (ex is System.ComponentModel.Win32Exception)
                return "Nie można nawiązać połączenia z serwerem SQL „" + server + "” — serwer nie istnieje lub odmówiono dostępu.";
            if (ex is ArgumentException && !(ex is ArgumentOutOfRangeException))
                return "Nieprawidłowy adres serwera SQL „" + server + "”. Podaj nazwę w postaci NAZWA-KOMPUTERA\\INSERTGT albo adres IP z nazwą instancji.";
            // Only an InvalidOperationException whose message contains "Timeout" gets the
            // no-free-connection text. Anything else falls through to the generic message with
            // ex.Message.
            if (ex is InvalidOperationException && (ex.Message ?? "").IndexOf("Timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Program nie dostał w limicie czasu wolnego połączenia z serwerem SQL „" + server + "” — serwer nie odpowiada albo wszystkie połączenia są zajęte. To nie jest błąd programu.\n\nSpróbuj ponownie za chwilę; jeżeli się powtarza, zamknij i uruchom program ponownie, a gdy to nie pomoże — sprawdź z administratorem obciążenie serwera SQL.";
            return "Błąd podczas pracy z bazą Subiekta GT:\n" + ex.Message;
        }
    }
}
