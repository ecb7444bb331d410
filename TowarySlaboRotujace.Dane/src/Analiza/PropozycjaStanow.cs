/*
 * Proposes a minimum stock level for each row and derives the quantity and value held above it.
 * Wylicz writes PropozycjaMin, NadwyzkaIlosc and NadwyzkaWartosc and gives rows with RodzajKod 2
 * or 16 zeros instead.
 */
using System;

namespace TowarySlaboRotujace.Dane.Analiza
{
    public static class PropozycjaStanow
    {
        public static void Wylicz(WierszAnalizy w, ParametryAnalizy par)
        {
            if (w.RodzajKod == 2 || w.RodzajKod == 16)
            {
                w.PropozycjaMin = 0;
                w.NadwyzkaIlosc = 0;
                w.NadwyzkaWartosc = 0;
                return;
            }
            w.PropozycjaMin = Policz(w, par);
            w.NadwyzkaIlosc = w.StanAnalizy > w.PropozycjaMin ? w.StanAnalizy - w.PropozycjaMin : 0;
            // Surplus value is prorated from stock value: with stock 50 and a proposal of 36 the
            // surplus is 14, and a stock value of 500 gives 500 × 14 / 50 = 140.00. Without stock
            // or value it uses the catalogue purchase price, or 0 when that is missing.
            if (w.StanAnalizy > 0 && w.WartoscAnalizy > 0)
                w.NadwyzkaWartosc = Math.Round(w.WartoscAnalizy * w.NadwyzkaIlosc / w.StanAnalizy, 2);
            else
                w.NadwyzkaWartosc = w.CenaZakupuKartoteka.HasValue ? Math.Round(w.NadwyzkaIlosc * w.CenaZakupuKartoteka.Value, 2) : 0;
        }

        public static decimal Policz(WierszAnalizy w, ParametryAnalizy par)
        {
            int czas = w.CzasDostawyDni > 0 ? w.CzasDostawyDni : par.CzasDostawyDomyslnyDni;
            // Example: an average of 2 per day and a lead time of 0 fall back to the default 7;
            // with a buffer of 7 this gives 28. With a conversion factor of 12 and rounding up, 28
            // / 12 = 2.33 becomes 3 packs, so the proposal is 36.
            decimal surowe = w.SredniaDzienna * (czas + par.BuforDni);
            return Zaokraglij(w, surowe, par.ZaokraglajWGore);
        }

        /// <summary>W jednostce stanu minimalnego: w górę do pełnych opakowań albo do dwóch miejsc po przecinku.</summary>
        private static decimal Zaokraglij(WierszAnalizy w, decimal iloscPodstawowa, bool wGore)
        {
            if (iloscPodstawowa <= 0) return 0;
            decimal przelicznik = w.PrzelicznikJmStanuMin > 0 ? w.PrzelicznikJmStanuMin : 1m;
            decimal wOpak = iloscPodstawowa / przelicznik;
            wOpak = wGore ? Math.Ceiling(wOpak) : Math.Round(wOpak, 2, MidpointRounding.AwayFromZero);
            return wOpak * przelicznik;
        }

        public static decimal WJednostceKartoteki(WierszAnalizy w, decimal iloscPodstawowa)
        {
            decimal przelicznik = w.PrzelicznikJmStanuMin > 0 ? w.PrzelicznikJmStanuMin : 1m;
            return Math.Round(iloscPodstawowa / przelicznik, 4, MidpointRounding.AwayFromZero);
        }
    }
}
