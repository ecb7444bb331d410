using System;

namespace TowarySlaboRotujace.Dane.Analiza
{
    /// <summary>
    /// Kolumna listy wyników: nagłówek, format i sposób odczytu wartości z wiersza analizy.
    /// </summary>
    public sealed class KolumnaListy
    {
        public string Id { get; private set; }            // stabilny identyfikator kolumny
        public string Naglowek { get; private set; }
        public string Wlasciwosc { get; private set; }    // nazwa właściwości wiersza analizy
        /// <summary>
        /// Anything other than Tekst and Data counts as numeric in Liczbowa, so a newly added
        /// EFormat value is treated as a number by default.
        /// </summary>
        public EFormat Format { get; private set; }
        public string Opis { get; private set; }          // opis kolumny dla użytkownika
        public bool DomyslnieWidoczna { get; private set; }
        public bool TylkoOkresWPrzeszlosci { get; private set; }
        /// <summary>
        /// Called for every row and column during export; returning null leaves that cell empty and
        /// unformatted.
        /// </summary>
        public Func<WierszAnalizy, object> Wartosc { get; private set; }

        /// <summary>Kolumna liczbowa — każdy format poza tekstem i datą.</summary>
        public bool Liczbowa { get { return Format != EFormat.Tekst && Format != EFormat.Data; } }

        /// <summary>
        /// Nothing is checked here; wartosc must be non-null because export invokes it for every
        /// row.
        /// </summary>
        public KolumnaListy(string id, string naglowek, string wlasciwosc, EFormat format, Func<WierszAnalizy, object> wartosc,
                            string opis = null, bool domyslnieWidoczna = true, bool tylkoOkresWPrzeszlosci = false)
        {
            Id = id;
            Naglowek = naglowek; Wlasciwosc = wlasciwosc; Format = format; Wartosc = wartosc;
            Opis = opis; DomyslnieWidoczna = domyslnieWidoczna; TylkoOkresWPrzeszlosci = tylkoOkresWPrzeszlosci;
        }
    }
}
