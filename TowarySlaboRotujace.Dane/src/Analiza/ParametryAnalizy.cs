/*
 * Holds the inputs of one rotation analysis: the period, the reference date for today, warehouse
 * and group filters, classification thresholds and the settings used to propose minimum stock. The
 * constructor fills a one-year period ending today. Call Sprawdz after changing any values,
 * because the derived period properties assume a valid range.
 */
using System;

namespace TowarySlaboRotujace.Dane.Analiza
{
    /// <summary>Parametry jednej analizy rotacji.</summary>
    public sealed class ParametryAnalizy
    {
        public DateTime DataOd { get; set; }
        public DateTime DataDo { get; set; }
        public DateTime Dzis { get; set; }

        /// <summary>Null = wszystkie magazyny łącznie.</summary>
        public int? MagazynId { get; set; }
        /// <summary>Null = wszystkie grupy.</summary>
        public int? GrupaId { get; set; }

        public bool WszystkieRodzaje { get; set; }
        public bool TylkoZeStanem { get; set; }
        public bool RotacjaZRw { get; set; }

        public int ProgWolnyDni { get; set; }
        public int ProgBardzoWolnyDni { get; set; }
        public int LimitCzasuSek { get; set; }
        public int BuforDni { get; set; }
        public int CzasDostawyDomyslnyDni { get; set; }
        public bool ZaokraglajWGore { get; set; }

        public ParametryAnalizy()
        {
            Dzis = DateTime.Today;
            DataDo = Dzis;
            DataOd = Dzis.AddDays(-364);
            TylkoZeStanem = true;
            ProgWolnyDni = 180;
            ProgBardzoWolnyDni = 365;
            LimitCzasuSek = BazaSubiekta.DomyslnyLimitSek;
            BuforDni = 7;
            CzasDostawyDomyslnyDni = 7;
            ZaokraglajWGore = true;
        }

        /// <summary>
        /// Counts both end days. With the defaults (DataOd = today minus 364, DataDo = today) this
        /// gives 364 + 1 = 365. Max keeps the result at 1 if the dates are reversed.
        /// DataOdPoprzedni then starts 365 days earlier, so the previous period has the same length
        /// and ends the day before DataOd.
        /// </summary>
        public int DniOkresu => Math.Max(1, (int)(DataDo.Date - DataOd.Date).TotalDays + 1);
        public DateTime DataOdPoprzedni => DataOd.Date.AddDays(-DniOkresu);
        public bool OkresWPrzeszlosci => DataDo.Date < Dzis.Date;

        /// <summary>Rzuca ArgumentException z opisem błędu, gdy parametry są nieprawidłowe.</summary>
        public void Sprawdz()
        {
            if (DataDo.Date < DataOd.Date)
                throw new ArgumentException("Data końca okresu jest wcześniejsza niż data początku. Popraw daty okresu analizy.");
            if (DataOd.Year < 1990 || DataDo.Year > 2100)
                throw new ArgumentException("Okres analizy jest poza zakresem dat obsługiwanym przez Subiekta GT.");
            if (DataDo.Date > Dzis.Date)
                throw new ArgumentException("Okres analizy nie może kończyć się w przyszłości. Ustaw datę końca na dziś lub wcześniej.");
            // The comparison is strict, so equal thresholds are rejected too.
            if (ProgBardzoWolnyDni <= ProgWolnyDni)
                throw new ArgumentException("Próg „bardzo wolno rotujący” musi być większy niż próg „wolno rotujący” (Ustawienia).");
        }
    }
}
