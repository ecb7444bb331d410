// ZAMIENNIK (stub) klienta API producenta dodatków (biblioteka ApiNexoDodatki), której tu nie ma.
// Serwer licencji zawsze odmawia (brak licencji), więc program działa w trybie demo.
// Brak serwera aktualizacji: informacji o wersji nie ma. Zgłoszenia i log uruchomienia
// trafiają do plików tekstowych w folderze klienta zamiast na serwer producenta.
using System;
using System.IO;

namespace ApiNexoDodatki
{
    /// <summary>Dane dodatku przekazywane do API.</summary>
    public class DaneProgramu
    {
        public string Symbol { get; set; }
        public string Wersja { get; set; }
        public string Nazwa { get; set; }
    }

    /// <summary>Licencja zwracana przez serwer licencji.</summary>
    public class Licencja
    {
        public string Klucz { get; set; }
        public bool Zablokowana { get; set; }
        public string ZablokowanaPowod { get; set; }
        public DateTime WaznaDo { get; set; }
        public DateTime DataDzis { get; set; }
        public bool CzyBezterminowa { get; set; }
    }

    public class ApiZenrilor
    {
        private static readonly object Blokada = new object();
        private readonly string _folder;

        public ApiZenrilor(string folder)
        {
            _folder = folder;
        }

        /// <summary>Licencja dodatku — zamiennik serwera licencji zawsze odmawia (null = brak licencji).</summary>
        public Licencja PobierzLicencjeGT(string nip, string symbol, string klucz, bool wymusPobranie)
        {
            return null;
        }

        /// <summary>Licencja All in — zamiennik serwera licencji zawsze odmawia (null = brak licencji).</summary>
        public Licencja PobierzLicencjeAllInGT(string nip, bool wymusPobranie)
        {
            return null;
        }

        /// <summary>Najnowsza wersja dodatku — bez serwera aktualizacji brak informacji (null).</summary>
        public string[] PobierzInfoWersji(string symbol)
        {
            return null;
        }

        /// <summary>Zgłoszenie błędu lub sugestii — dopisywane do pliku zgloszenia.txt w folderze klienta.</summary>
        public bool WyslijSugestie(string tresc, string wersja, string symbol, string kategoria, string nip,
            string email, string telefon, string rodzaj)
        {
            Dopisz("zgloszenia.txt", rodzaj + " | " + symbol + " " + wersja + " | " + kategoria + " | NIP " + nip +
                " | " + email + " | " + telefon + Environment.NewLine + tresc);
            return true;
        }

        /// <summary>Log uruchomienia dodatku — dopisywany do pliku uruchomienia.txt w folderze klienta.</summary>
        public bool WyslijLogUzycia(DaneProgramu dane, string nipLicencji, string nipPodmiotu, string baza)
        {
            Dopisz("uruchomienia.txt", dane.Symbol + " " + dane.Wersja + " | licencja " + nipLicencji +
                " | podmiot " + nipPodmiotu + " | baza " + baza);
            return true;
        }

        private void Dopisz(string plik, string tekst)
        {
            lock (Blokada)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(Path.Combine(_folder, plik),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + tekst + Environment.NewLine);
            }
        }
    }
}
