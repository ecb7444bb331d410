/*
 * Checks SilnikAnalizy.Wylicz on hand-built rows: rotation classes from days of stock, the ABC
 * split of net sales, optional RW consumption, and use of period-end stock for a past period. It
 * also checks what ParametryAnalizy.Sprawdz rejects, the totals from PodsumowanieAnalizy.Policz
 * and the default column visibility in KolumnyListy. A fixed "today" keeps the results independent
 * of the run date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TowarySlaboRotujace.Dane.Analiza;
using Xunit;

namespace TowarySlaboRotujace.Dane.Tests
{
    public class AnalizaTests
    {
        /// <summary>
        /// Parametry builds a 365-day window ending on this day: DataOd is today minus 364 days,
        /// and both ends count.
        /// </summary>
        private static readonly DateTime Dzis = new DateTime(2026, 6, 30);

        /// <summary>Okres 365 dni kończący się dziś, progi domyślne 180 / 365 dni.</summary>
        private static ParametryAnalizy Parametry()
        {
            return new ParametryAnalizy { Dzis = Dzis, DataDo = Dzis, DataOd = Dzis.AddDays(-364) };
        }

        /// <summary>
        /// Value is ten per unit and the min-stock unit converter is 1, so the expected numbers
        /// read directly in base units. A row built with rodzaj 2 is expected to get NieDotyczy.
        /// </summary>
        private static WierszAnalizy Towar(int id, decimal stan, decimal sprzedano, int rodzaj = 1)
        {
            return new WierszAnalizy
            {
                TowarId = id, RodzajKod = rodzaj, StanBiezacy = stan, WartoscBiezaca = stan * 10m,
                Sprzedano = sprzedano, PrzelicznikJmStanuMin = 1m
            };
        }

        [Fact]
        public void Wylicz_nadaje_klasy_rotacji_wedlug_dni_zapasu()
        {
            // Over 365 days the daily average is sold/365. Row 4: 1 a day, so 10 days of stock.
            // Row 3: 250 days. Row 2: 500/(1/365) = 182 500 days. Rows 7 and 8 sit exactly on the
            // 180 and 365 day thresholds, and the expected classes show that equality stays in the
            // lower class.
            var wiersze = new List<WierszAnalizy>
            {
                Towar(1, 10, 0),        // stan bez sprzedaży
                Towar(2, 500, 1),       // zapas na 182 500 dni
                Towar(3, 250, 365),     // 250 dni
                Towar(4, 10, 365),      // 10 dni
                Towar(5, 0, 10),        // sprzedaje się, stanu brak
                Towar(6, 5, 0, 2),      // usługa
                Towar(7, 180, 365),     // dokładnie próg „wolno” — jeszcze normalny
                Towar(8, 365, 365),     // dokładnie próg „bardzo wolno” — jeszcze wolny
            };

            SilnikAnalizy.Wylicz(wiersze, Parametry());

            Assert.Equal(new[]
            {
                EKlasaRotacji.MartwyZapas, EKlasaRotacji.BardzoWolny, EKlasaRotacji.Wolny, EKlasaRotacji.Normalny,
                EKlasaRotacji.BrakNaStanie, EKlasaRotacji.NieDotyczy, EKlasaRotacji.Normalny, EKlasaRotacji.Wolny
            }, wiersze.Select(w => w.Klasa));
            // Row 4 worked through: average 365/365 = 1, days of stock 10/1 = 10.
            Assert.Equal(1m, wiersze[3].SredniaDzienna);
            Assert.Equal(10m, wiersze[3].DniZapasu);
            // With no sales there is no average, so days of stock stay null rather than becoming
            // infinite.
            Assert.Null(wiersze[0].DniZapasu);
            // The kind-2 row gets a zero minimum proposal even though it holds stock.
            Assert.Equal(0m, wiersze[5].PropozycjaMin);
        }

        [Fact]
        public void Wylicz_dzieli_sprzedaz_netto_na_ABC_80_15_5()
        {
            // Net sales total 1000. Sorted descending, 800 is 80 % and gets A. 150 brings the
            // running share to 95 % and gets B. 50 gets C, and the zero-sales item gets "-".
            var wiersze = new[] { 150m, 800m, 0m, 50m }
                .Select((netto, i) => new WierszAnalizy { TowarId = i + 1, RodzajKod = 1, SprzedazNetto = netto })
                .ToList();

            SilnikAnalizy.Wylicz(wiersze, Parametry());

            Assert.Equal(new[] { "B", "A", "-", "C" }, wiersze.Select(w => w.KlasaAbc));
        }

        [Fact]
        public void Wylicz_liczy_zuzycie_RW_do_rotacji_tylko_na_zyczenie()
        {
            var bezRw = new List<WierszAnalizy> { Towar(1, 10, 0) };
            var zRw = new List<WierszAnalizy> { Towar(1, 10, 0) };
            // Both rows get 365 units of RW consumption. Only the run with RotacjaZRw counts it as
            // turnover, giving 1 a day and 10 days of stock.
            bezRw[0].ZuzycieRw = zRw[0].ZuzycieRw = 365;
            var par = Parametry();

            SilnikAnalizy.Wylicz(bezRw, par);
            // The same parameters object is reused, so the flag set after the first call must be
            // read again on the second.
            par.RotacjaZRw = true;
            SilnikAnalizy.Wylicz(zRw, par);

            Assert.Equal(EKlasaRotacji.MartwyZapas, bezRw[0].Klasa);
            Assert.Equal(EKlasaRotacji.Normalny, zRw[0].Klasa);
            Assert.Equal(10m, zRw[0].DniZapasu);
        }

        [Fact]
        public void Wylicz_dla_okresu_w_przeszlosci_bierze_stan_na_koniec_okresu()
        {
            var w = Towar(1, 0, 0);
            w.StanNaKoniecOkresu = 50;
            w.WartoscNaKoniecOkresu = 500;
            var par = Parametry();
            // Ending the period 30 days before today makes OkresWPrzeszlosci true, so
            // StanNaKoniecOkresu replaces the current stock of zero.
            par.DataDo = Dzis.AddDays(-30);

            SilnikAnalizy.Wylicz(new List<WierszAnalizy> { w }, par);

            Assert.True(par.OkresWPrzeszlosci);
            Assert.Equal(50m, w.StanAnalizy);
            Assert.Equal(EKlasaRotacji.MartwyZapas, w.Klasa);
            // With no sales, all 50 units, worth 500, count as surplus.
            Assert.Equal(50m, w.NadwyzkaIlosc);
            Assert.Equal(500m, w.NadwyzkaWartosc);
        }

        [Fact]
        public void Sprawdz_odrzuca_bledny_okres_i_progi()
        {
            var odwrocony = Parametry();
            odwrocony.DataOd = Dzis;
            odwrocony.DataDo = Dzis.AddDays(-1);
            var wPrzyszlosc = Parametry();
            wPrzyszlosc.DataDo = Dzis.AddDays(1);
            var zaStary = Parametry();
            zaStary.DataOd = new DateTime(1989, 12, 31);
            var progi = Parametry();
            // Equal thresholds are rejected; the very-slow threshold must be greater.
            progi.ProgBardzoWolnyDni = progi.ProgWolnyDni;

            Assert.Contains("wcześniejsza", Assert.Throws<ArgumentException>(() => odwrocony.Sprawdz()).Message);
            Assert.Contains("przyszłości", Assert.Throws<ArgumentException>(() => wPrzyszlosc.Sprawdz()).Message);
            Assert.Contains("poza zakresem", Assert.Throws<ArgumentException>(() => zaStary.Sprawdz()).Message);
            Assert.Contains("Próg", Assert.Throws<ArgumentException>(() => progi.Sprawdz()).Message);
            // Default parameters must pass without throwing.
            Parametry().Sprawdz();
        }

        [Fact]
        public void Policz_sumuje_kafle_podsumowania_wedlug_klas()
        {
            var wiersze = new[]
            {
                new WierszAnalizy { Klasa = EKlasaRotacji.MartwyZapas, WartoscAnalizy = 100, NadwyzkaWartosc = 100 },
                new WierszAnalizy { Klasa = EKlasaRotacji.BardzoWolny, WartoscAnalizy = 50, NadwyzkaWartosc = 40 },
                new WierszAnalizy { Klasa = EKlasaRotacji.Wolny, WartoscAnalizy = 30, NadwyzkaWartosc = 10 },
                new WierszAnalizy { Klasa = EKlasaRotacji.Normalny, WartoscAnalizy = 20 },
            };

            // Expected totals: value 100+50+30+20 = 200; slow rows are BardzoWolny and Wolny,
            // 50+30 = 80; surplus 100+40+10 = 150; dead share 100/200 = 50 %.
            var p = PodsumowanieAnalizy.Policz(wiersze);

            Assert.Equal(4, p.Pozycje);
            Assert.Equal(200m, p.WartoscZapasu);
            Assert.Equal(1, p.MartwePozycje);
            Assert.Equal(100m, p.MartweWartosc);
            Assert.Equal(2, p.WolnePozycje);
            Assert.Equal(80m, p.WolneWartosc);
            Assert.Equal(150m, p.NadwyzkaWartosc);
            Assert.Equal(50m, p.MartweUdzialProc);
        }

        [Fact]
        public void KolumnyListy_ukrywaja_domyslnie_kolumny_pomocnicze()
        {
            var ukryte = KolumnyListy.Wszystkie.Where(k => !k.DomyslnieWidoczna).Select(k => k.Id);

            // The hidden ids are expected in the order of KolumnyListy.Wszystkie.
            Assert.Equal(new[] { "rodzaj", "rw", "rez", "w_drodze", "min_mag", "czas_dost", "zablokowany" }, ukryte);
            Assert.True(KolumnyListy.Znajdz("stan_dzis").TylkoOkresWPrzeszlosci);
        }
    }
}
