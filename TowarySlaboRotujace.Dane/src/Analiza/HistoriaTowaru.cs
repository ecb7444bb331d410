/*
 * Builds a month-by-month history of sales and stock for one item over the analysis period,
 * keeping at most the last 60 months. Wczytaj first creates an empty row for each month. One
 * grouped query, run through BazaSubiekta.WykonajTabele, then fills in sales quantity and net
 * value. After that, SilnikAnalizy.StanNaDzien is called once per month to get stock and value at
 * that month's end. The filled rows are returned together with two totals derived from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TowarySlaboRotujace.Dane.Analiza
{
    public sealed class MiesiacHistorii
    {
        public int Rok { get; set; }
        public int Miesiac { get; set; }
        public decimal Sprzedaz { get; set; }       // sprzedaż w jednostkach magazynowych (dokumenty sprzedaży)
        public decimal SprzedazNetto { get; set; }  // wartość sprzedaży netto (te same operacje)
        /// <summary>Stan na OSTATNI dzień miesiąca (lub dzień raportu, jeżeli miesiąc przekracza raport).</summary>
        public decimal StanNaKoniec { get; set; }
        public decimal WartoscNaKoniec { get; set; }   // wartość stanu na koniec miesiąca

        /// <summary>Etykieta miesiąca w postaci RRRR-MM.</summary>
        public string Etykieta { get { return Rok.ToString("0000") + "-" + Miesiac.ToString("00"); } }
    }

    /// <summary>Miesięczna historia sprzedaży i stanu jednego towaru (najwyżej ostatnie 60 miesięcy okresu).</summary>
    public sealed class HistoriaTowaru
    {
        public const int MaksMiesiecy = 60;

        public List<MiesiacHistorii> Miesiace { get; private set; }
        public decimal SredniZapas { get; private set; }
        public decimal SumaSprzedazy { get; private set; }
        /// <summary>
        /// Sales divided by average month-end stock: sales of 120 with an average of 40 give 3. An
        /// average of zero or below yields 0 instead of dividing.
        /// </summary>
        public decimal WskaznikRotacji { get { return SredniZapas > 0 ? SumaSprzedazy / SredniZapas : 0; } }

        public static HistoriaTowaru Wczytaj(DanePolaczenia dane, int towarId, ParametryAnalizy par, CancellationToken anulowanie)
        {
            int? magazynId = par.MagazynId;
            DateTime dataOd = par.DataOd;
            DateTime dataDo = par.DataDo;
            int limitSek = par.LimitCzasuSek;
            List<MiesiacHistorii> miesiace = new List<MiesiacHistorii>();
            // m starts on the first of DataOd's month and is compared with DataDo's date, so
            // DataDo's own month is always included. From 2019-01-15 to 2024-03-10 this gives 63
            // months.
            for (DateTime m = new DateTime(dataOd.Year, dataOd.Month, 1); m <= dataDo.Date; m = m.AddMonths(1))
                miesiace.Add(new MiesiacHistorii { Rok = m.Year, Miesiac = m.Month });
            // Keeps only the newest 60 months, so the 63-month example starts at April 2019.
            // DataOd must fall on or before DataDo, because miesiace[0] is read next without a
            // check.
            if (miesiace.Count > MaksMiesiecy)
                miesiace = miesiace.Skip(miesiace.Count - MaksMiesiecy).ToList();

            // Zakres od początku pierwszego uwzględnionego miesiąca (nie wcześniej niż DataOd) do DataDo włącznie.
            DateTime poczatkowy = new DateTime(miesiace[0].Rok, miesiace[0].Miesiac, 1);
            // Only the first month can start after its first day. In the trimmed example the bound
            // stays at 2019-04-01.
            if (poczatkowy < dataOd.Date) poczatkowy = dataOd.Date;
            // doPlus1 is an exclusive upper bound, so documents issued at any time on DataDo are
            // counted. A null warehouse is sent as DBNull, so the @mag IS NULL test turns the
            // warehouse filter off.
            Dictionary<string, object> parametry = new Dictionary<string, object> {
                { "tw", towarId }, { "od", poczatkowy }, { "doPlus1", dataDo.Date.AddDays(1) }, { "mag", (object)magazynId ?? DBNull.Value }
            };

            foreach (System.Data.DataRow r in BazaSubiekta
                         .WykonajTabele(dane, @"
SELECT YEAR(d.dok_DataWyst) AS rok, MONTH(d.dok_DataWyst) AS miesiac,
       SUM(p.ob_IloscMag * z.znak) AS ilosc, SUM(p.ob_WartNetto * z.znak) AS netto
FROM dbo.dok__Dokument d
JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id
CROSS APPLY (SELECT CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END AS znak) z
WHERE d.dok_Status = 1
  AND ((d.dok_Typ = 2 AND (d.dok_Podtyp IN (0, 2, 5) OR (d.dok_Podtyp = 3 AND d.dok_StatusEx = 1)))
    OR d.dok_Typ IN (4, 62)
    OR (d.dok_Typ IN (6, 67) AND d.dok_Podtyp IN (0, 1))
    OR (d.dok_Typ = 21 AND d.dok_Podtyp IN (0, 1, 2, 3))
    OR (d.dok_Typ = 14 AND d.dok_Podtyp IN (0, 1)))
  AND p.ob_TowId = @tw
  AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @doPlus1
  AND (@mag IS NULL OR d.dok_MagId = @mag)
GROUP BY YEAR(d.dok_DataWyst), MONTH(d.dok_DataWyst)", parametry, limitSek, anulowanie)
                         .Rows)
            {
                // Maps each grouped year and month back to its prepared row. Months with no
                // matching documents keep zero sales.
                MiesiacHistorii wiersz = miesiace.FirstOrDefault(x =>
                    x.Rok == Convert.ToInt32(r["rok"]) && x.Miesiac == Convert.ToInt32(r["miesiac"]));
                if (wiersz != null)
                {
                    // A null from SilnikAnalizy.Liczba is stored as 0.
                    wiersz.Sprzedaz = SilnikAnalizy.Liczba(r["ilosc"]) ?? 0;
                    wiersz.SprzedazNetto = SilnikAnalizy.Liczba(r["netto"]) ?? 0;
                }
            }

            // Stan i wartość na koniec każdego miesiąca.
            foreach (MiesiacHistorii wiersz in miesiace)
            {
                anulowanie.ThrowIfCancellationRequested();
                // Takes the month's last day, clamped to DataDo: March 2024 in the example ends on
                // 2024-03-10.
                DateTime koniec = new DateTime(wiersz.Rok, wiersz.Miesiac, 1).AddMonths(1).AddDays(-1);
                if (koniec > dataDo.Date) koniec = dataDo.Date;
                StanIWartosc s;
                // When the result has no entry for the item, the month keeps stock and value 0,
                // and that zero still counts in the average.
                if (SilnikAnalizy.StanNaDzien(dane, koniec, magazynId, towarId, limitSek, anulowanie).TryGetValue(towarId, out s))
                {
                    wiersz.StanNaKoniec = s.Stan;
                    wiersz.WartoscNaKoniec = s.Wartosc;
                }
            }

            // SredniZapas averages month-end stock over every listed month, zeros included.
            return new HistoriaTowaru
            {
                Miesiace = miesiace,
                SredniZapas = miesiace.Average(x => x.StanNaKoniec),
                SumaSprzedazy = miesiace.Sum(x => x.Sprzedaz)
            };
        }
    }
}
