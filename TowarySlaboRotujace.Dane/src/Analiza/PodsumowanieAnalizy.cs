/*
 * Sums the analysis rows in one pass into summary totals. Every row adds to the position count,
 * stock value and surplus value, and rows classed as dead stock or either slow class are also
 * totalled separately.
 */
using System.Collections.Generic;

namespace TowarySlaboRotujace.Dane.Analiza
{
    public sealed class PodsumowanieAnalizy
    {
        public int Pozycje { get; set; }
        public decimal WartoscZapasu { get; set; }
        public int MartwePozycje { get; set; }
        public decimal MartweWartosc { get; set; }
        public int WolnePozycje { get; set; }
        public decimal WolneWartosc { get; set; }
        public decimal NadwyzkaWartosc { get; set; }

        /// <summary>
        /// Guards the division, so the share is 0 when there is no positive stock value; for
        /// example, 250 dead out of 1000 total gives 25.
        /// </summary>
        public decimal MartweUdzialProc => WartoscZapasu > 0 ? MartweWartosc / WartoscZapasu * 100m : 0;

        public static PodsumowanieAnalizy Policz(IEnumerable<WierszAnalizy> wiersze)
        {
            var p = new PodsumowanieAnalizy();
            foreach (var w in wiersze)
            {
                p.Pozycje++;
                p.WartoscZapasu += w.WartoscAnalizy;
                p.NadwyzkaWartosc += w.NadwyzkaWartosc;
                // Rows of any other class count only toward the overall totals.
                switch (w.Klasa)
                {
                    case EKlasaRotacji.MartwyZapas:
                        p.MartwePozycje++;
                        p.MartweWartosc += w.WartoscAnalizy;
                        break;
                    case EKlasaRotacji.BardzoWolny:
                    case EKlasaRotacji.Wolny:
                        p.WolnePozycje++;
                        p.WolneWartosc += w.WartoscAnalizy;
                        break;
                }
            }
            return p;
        }
    }
}
