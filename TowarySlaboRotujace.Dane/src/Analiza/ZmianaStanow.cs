using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace TowarySlaboRotujace.Dane.Analiza
{
    /// <summary>Stan pozycji w procesie zmiany stanów.</summary>
    public enum EStatusZmiany
    {
        Zmiana,         //wyliczona propozycja jest inna niż obecny stan min
        BezZmian,       //propozycja równa obecnemu stanowi min
        PominietoDemo,  //limit wersji Demo — N-ty i kolejne towary nie są zmieniane
        BlednaWartosc,  //wartość zbyt duża lub ujemna
        Zapisano,       //po zapisie
        Blad,           //błąd zapisu tej pozycji
        Przerwano       //operacja przerwana — pozycja nie była zapisywana
    }

    /// <summary>Jedna pozycja procesu zmiany stanów minimalnych. Powiadamia o zmianie
    /// nowego stanu min i statusu.</summary>
    public sealed class PozycjaZmianyStanow : INotifyPropertyChanged
    {
        private decimal _nowyMin;
        private EStatusZmiany _status;
        private string _opis;

        public WierszAnalizy Wiersz { get; private set; }

        public int    TowarId { get { return Wiersz.TowarId; } }
        public string Symbol  { get { return Wiersz.Symbol; } }
        public string Nazwa   { get { return Wiersz.Nazwa; } }
        /// <summary>
        /// Falls back to the main unit when no separate minimum-stock unit is set (null or empty).
        /// </summary>
        public string Jm      { get { return string.IsNullOrEmpty(Wiersz.JmStanuMin) ? Wiersz.Jm : Wiersz.JmStanuMin; } }

        /// <summary>Obecny stan min.</summary>
        public decimal? ObecnyMin        { get; set; }

        /// <summary>Nowy stan min.</summary>
        public decimal NowyMin
        {
            get { return _nowyMin; }
            set { _nowyMin = value; Zmieniono("NowyMin"); }
        }

        public EStatusZmiany Status   { get { return _status; } }
        public string        StatusOpis { get { return _opis; } }

        /// <summary>
        /// ObecnyMin starts from the analysis row and stays settable, so a value read with
        /// OdczytajZBazy can replace it.
        /// </summary>
        public PozycjaZmianyStanow(WierszAnalizy wiersz)
        {
            Wiersz    = wiersz;
            ObecnyMin = wiersz.StanMinWJm;         //wartość z analizy
        }

        /// <summary>
        /// Both notifications are raised because status and description always change together.
        /// </summary>
        public void UstawStatus(EStatusZmiany status, string opis)
        {
            _status = status;
            _opis   = opis;
            Zmieniono("Status");
            Zmieniono("StatusOpis");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Zmieniono(string nazwa)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(nazwa));
        }
    }

    /// <summary>Metoda wyliczania nowych stanów minimalnych.</summary>
    public enum EMetodaStanow
    {
        /// <summary>Z propozycji uzyskanej w tej analizie (Propozycje stanów minimalnych).</summary>
        ZeSprzedazy,
        /// <summary>Jedna stała wartość dla wszystkich pozycji.</summary>
        Stale,
        /// <summary>Wyzerowanie (0).</summary>
        Wyzeruj
    }

    /// <summary>Ustawienia zmiany stanów minimalnych.</summary>
    public sealed class UstawieniaZmianyStanow
    {
        public EMetodaStanow Metoda     { get; set; }
        public decimal       StalyMin   { get; set; }
        /// <summary>Limit wersji Demo — liczba pozycji faktycznie zaktualizowanych.
        /// <c>0</c> lub mniej — brak ograniczenia.</summary>
        public int LimitDemo { get; set; }
    }

    /// <summary>Silnik zmiany stanów: wyliczenie nowych stanów minimalnych, ocena zmian
    /// i odczyt obecnych stanów min z bazy.</summary>
    public static class ZmianaStanow
    {
        /// <summary>Największa dopuszczalna wartość stanu min.</summary>
        public const decimal MaksWartosc = 1000000000;

        /// <summary>Wylicza nowe stany min. NIE ustawia <c>ObecnyMin</c>.</summary>
        public static void WyliczNowe(IList<PozycjaZmianyStanow> pozycje, UstawieniaZmianyStanow u,
            ParametryAnalizy par)
        {
            // Every position gets a new value, including ones evaluated before. Evaluation then
            // runs once over the whole list.
            foreach (PozycjaZmianyStanow p in pozycje)
            {
                switch (u.Metoda)
                {
                    case EMetodaStanow.ZeSprzedazy:
                        // usługa i opłata bez stanu minimalnego — jak w PropozycjaStanow.Wylicz
                        p.NowyMin = p.Wiersz.RodzajKod == 2 || p.Wiersz.RodzajKod == 16 ? 0
                            : PropozycjaStanow.WJednostceKartoteki(p.Wiersz, PropozycjaStanow.Policz(p.Wiersz, par));
                        break;
                    case EMetodaStanow.Stale:
                        p.NowyMin = u.StalyMin;
                        break;
                    default:
                        p.NowyMin = 0;
                        break;
                }
            }
            OcenZmiany(pozycje, u);
        }

        /// <summary>Ocenia każdą pozycję bez dotykania bazy.</summary>
        public static void OcenZmiany(IList<PozycjaZmianyStanow> pozycje, UstawieniaZmianyStanow u)
        {
            int zmienionych = 0;
            foreach (PozycjaZmianyStanow p in pozycje)
            {
                // Order matters. Invalid values are rejected before the comparison, and unchanged
                // positions never use up the demo limit.
                if (p.NowyMin < 0) { p.UstawStatus(EStatusZmiany.BlednaWartosc, "Wartość nie może być ujemna"); continue; }
                if (p.NowyMin > MaksWartosc) { p.UstawStatus(EStatusZmiany.BlednaWartosc, "Wartość zbyt duża"); continue; }
                if (!CzyZmiana(p)) { p.UstawStatus(EStatusZmiany.BezZmian, "Bez zmian"); continue; }
                // A row marked Demo is skipped without counting. Otherwise the counter grows, so
                // with LimitDemo 3 the first three changing positions become Zmiana and the fourth
                // and later ones PominietoDemo. With LimitDemo 0 or less neither check runs.
                if (u.LimitDemo > 0 && (p.Wiersz.Demo || ++zmienionych > u.LimitDemo))
                {
                    p.UstawStatus(EStatusZmiany.PominietoDemo, "Pominięto: wersja demo zmienia najwyżej " + u.LimitDemo + " towary");
                    continue;
                }
                p.UstawStatus(EStatusZmiany.Zmiana, "Do zapisu");
            }
        }

        public static bool CzyZmiana(PozycjaZmianyStanow p)
        {
            // Compared at 4 decimals, so 10.00001 against 10 is no change. A missing current
            // minimum counts as 0.
            return Math.Round(p.ObecnyMin ?? 0, 4) != Math.Round(p.NowyMin, 4);
        }

        /// <summary>Obecne stany min kartotek — wyłącznie towary przekazane w <paramref name="towary"/>.</summary>
        public static Dictionary<int, decimal?> OdczytajZBazy(DanePolaczenia dane, IEnumerable<int> towary, int limitSek, CancellationToken anulowanie)
        {
            var wynik = new Dictionary<int, decimal?>();
            // Duplicates are removed, then ids go in batches of 500, so 1203 ids give three
            // queries (500, 500, 203). No ids means no query and an empty result.
            foreach (List<int> paczka in Paczki(towary.Distinct().ToList(), 500))
            {
                Dictionary<string, object> p = new Dictionary<string, object>();
                //lista identyfikatorów rozdzielonych przecinkami
                p["ids"] = BazaSubiekta.TekstVarChar(string.Join(",", paczka), -1);
                foreach (DataRow r in BazaSubiekta.WykonajTabele(dane, ZapytaniaAnalizy.StanyKartotekiDlaListy, p, limitSek, anulowanie).Rows)
                {
                    // Ids the query does not return have no key in the result.
                    wynik[Convert.ToInt32(r["tw_Id"])] = SilnikAnalizy.Liczba(r["tw_StanMin"]);
                }
            }
            return wynik;
        }

        private static IEnumerable<List<int>> Paczki(List<int> lista, int rozmiar)
        {
            for (int i = 0; i < lista.Count; i += rozmiar) yield return lista.Skip(i).Take(rozmiar).ToList();
        }
    }
}
