/*
 * xUnit tests for ZmianaStanow: WyliczNowe fills NowyMin and Status for each position from the
 * chosen method, and OcenZmiany checks already set NowyMin values and assigns a status. Several
 * tests call a method twice on the same list, so the second call overwrites the results of the
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using TowarySlaboRotujace.Dane.Analiza;
using Xunit;

namespace TowarySlaboRotujace.Dane.Tests
{
    public class ZmianaStanowTests
    {
        /// <summary>Towar sprzedawany po 1,3 szt. dziennie, stan min w kartotece w opakowaniach po 6 szt.</summary>
        private static PozycjaZmianyStanow Pozycja(decimal? obecnyMin = 1, int czasDostawy = 0, bool demo = false, int rodzaj = 1)
        {
            return new PozycjaZmianyStanow(new WierszAnalizy
            {
                SredniaDzienna = 1.3m, CzasDostawyDni = czasDostawy, PrzelicznikJmStanuMin = 6m,
                StanMinWJm = obecnyMin, Demo = demo, RodzajKod = rodzaj
            });
        }

        private static ParametryAnalizy Parametry(bool wGore)
        {
            return new ParametryAnalizy { BuforDni = 7, CzasDostawyDomyslnyDni = 7, ZaokraglajWGore = wGore };
        }

        [Fact]
        public void WyliczNowe_ze_sprzedazy_w_pelnych_opakowaniach_kartoteki()
        {
            // 1,3 x (7 + 7) = 18,2 szt. = 3,03 opakowania; z czasem dostawy z kartoteki: 1,3 x (3 + 7) = 13 szt.;
            // usługa (rodzaj 2) nie ma stanu minimalnego.
            var pozycje = new List<PozycjaZmianyStanow> { Pozycja(), Pozycja(czasDostawy: 3), Pozycja(rodzaj: 2) };
            var u = new UstawieniaZmianyStanow { Metoda = EMetodaStanow.ZeSprzedazy };

            ZmianaStanow.WyliczNowe(pozycje, u, Parametry(true));
            // Rounding up: 18.2 / 6 = 3.03 becomes 4 and 13 / 6 = 2.17 becomes 3, while the
            // service gets 0.
            Assert.Equal(new[] { 4m, 3m, 0m }, pozycje.Select(p => p.NowyMin));
            // All three count as changes because each current minimum is 1.
            Assert.All(pozycje, p => Assert.Equal(EStatusZmiany.Zmiana, p.Status));

            ZmianaStanow.WyliczNowe(pozycje, u, Parametry(false));
            // Without rounding up, the expected value is 18.2 / 6 kept to two decimals.
            Assert.Equal(3.03m, pozycje[0].NowyMin);
        }

        [Fact]
        public void WyliczNowe_stala_wartosc_i_wyzerowanie()
        {
            var pozycje = new List<PozycjaZmianyStanow> { Pozycja(), Pozycja(obecnyMin: 2.5m), Pozycja(obecnyMin: null) };

            ZmianaStanow.WyliczNowe(pozycje, new UstawieniaZmianyStanow { Metoda = EMetodaStanow.Stale, StalyMin = 2.5m }, Parametry(true));
            // A null current minimum counts as different from 2.5.
            Assert.Equal(new[] { EStatusZmiany.Zmiana, EStatusZmiany.BezZmian, EStatusZmiany.Zmiana }, pozycje.Select(p => p.Status));
            Assert.All(pozycje, p => Assert.Equal(2.5m, p.NowyMin));

            ZmianaStanow.WyliczNowe(pozycje, new UstawieniaZmianyStanow { Metoda = EMetodaStanow.Wyzeruj }, Parametry(true));
            // When zeroing, a null current minimum counts as already zero, so it stays unchanged.
            Assert.Equal(new[] { EStatusZmiany.Zmiana, EStatusZmiany.Zmiana, EStatusZmiany.BezZmian }, pozycje.Select(p => p.Status));
            Assert.All(pozycje, p => Assert.Equal(0m, p.NowyMin));
        }

        [Fact]
        public void OcenZmiany_odrzuca_bledne_wartosci_i_pomija_drobne_roznice()
        {
            var pozycje = new List<PozycjaZmianyStanow> { Pozycja(), Pozycja(), Pozycja(obecnyMin: 4.00001m) };
            pozycje[0].NowyMin = -1;
            // Any value above MaksWartosc is rejected, just like a negative one.
            pozycje[1].NowyMin = ZmianaStanow.MaksWartosc + 1;
            // 4 against 4.00001 is treated as no change.
            pozycje[2].NowyMin = 4;

            ZmianaStanow.OcenZmiany(pozycje, new UstawieniaZmianyStanow());

            Assert.Equal(new[] { EStatusZmiany.BlednaWartosc, EStatusZmiany.BlednaWartosc, EStatusZmiany.BezZmian },
                pozycje.Select(p => p.Status));
            Assert.Equal("Wartość nie może być ujemna", pozycje[0].StatusOpis);
        }

        [Fact]
        public void OcenZmiany_w_demo_zmienia_trzy_towary_i_zadnego_zamaskowanego()
        {
            var pozycje = new List<PozycjaZmianyStanow>
            {
                Pozycja(demo: true), Pozycja(), Pozycja(), Pozycja(), Pozycja()
            };
            pozycje.ForEach(p => p.NowyMin = 10);

            // With a limit of 3, the demo-flagged position is skipped, the next three change and
            // the fifth is over the limit.
            ZmianaStanow.OcenZmiany(pozycje, new UstawieniaZmianyStanow { LimitDemo = 3 });
            Assert.Equal(new[]
            {
                EStatusZmiany.PominietoDemo, EStatusZmiany.Zmiana, EStatusZmiany.Zmiana, EStatusZmiany.Zmiana,
                EStatusZmiany.PominietoDemo
            }, pozycje.Select(p => p.Status));

            // A limit of 0 lifts the restriction, so every position, including the demo one,
            // changes.
            ZmianaStanow.OcenZmiany(pozycje, new UstawieniaZmianyStanow { LimitDemo = 0 });
            Assert.All(pozycje, p => Assert.Equal(EStatusZmiany.Zmiana, p.Status));
        }
    }
}
