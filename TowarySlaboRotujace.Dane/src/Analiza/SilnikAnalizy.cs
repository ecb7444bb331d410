/*
 * Loads per-product rotation data from a Subiekt SQL Server database and derives metrics from it.
 * Wczytaj is the entry point: it validates the parameters, runs one aggregating query and maps
 * each row to WierszAnalizy. When the period ends in the past, it then overwrites stock and value
 * with figures rebuilt by StanNaDzien. Finally Wylicz fills the derived fields and classes, and
 * rows without stock can be dropped. The Tekst, Liczba and Data helpers turn DBNull into empty
 * values and are also used by SlownikiPodmiotu, which builds the warehouse, group and operator
 * picker lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace TowarySlaboRotujace.Dane.Analiza
{
    /// <summary>
    /// Silnik analizy rotacji. Skleja stany (tabela tw_Stan), wartość (fnInsMul + cena ostatniej wyceny serii),
    /// sprzedaż i zużycie z RW w jedno zapytanie agregujące per towar.
    /// </summary>
    public static class SilnikAnalizy
    {
        /// <summary>
        /// Both thresholds are compared with the cumulative share of sales counted before the
        /// product itself is added (see PrzypiszAbc).
        /// </summary>
        private const decimal ProgA = 0.80m, ProgB = 0.95m;   // pareto: 80% / 95% łącznej sprzedaży

        public static List<WierszAnalizy> Wczytaj(DanePolaczenia dane, ParametryAnalizy par,
                                                   IProgress<string> postep, CancellationToken anulowanie)
        {
            // Validation runs before anything is sent to the database.
            par.Sprawdz();
            postep?.Report("Pobieranie stanów, sprzedaży i dostaw z bazy Subiekta...");
            // Each joined subquery is grouped by product, so one product yields one aggregate from
            // each. Sales in [@od, @doPlus1) go to ilosc, netto and koszt, and sales in [@odPoprz,
            // @od) go to ilosc_poprz. Type 14 documents flip the sign. Koszt takes the warehouse
            // value when a warehouse document is linked, otherwise the catalogue purchase price
            // times quantity for kinds 1 and 8, and 0 for kind 4. ostatnia_sprzedaz and w_drodze
            // are not limited to the period. RECOMPILE lets the plan match which optional
            // parameters are null.
            var tabela = BazaSubiekta.WykonajTabele(dane,
                @"
SELECT t.tw_Id, t.tw_Symbol, t.tw_Nazwa, t.tw_Rodzaj, t.tw_JednMiary, ISNULL(t.tw_JednStanMin, '') AS tw_JednStanMin,
       t.tw_StanMin, ISNULL(t.tw_CzasDostawy, 0) AS czas_dostawy, t.tw_Zablokowany, gt.grt_Nazwa,
       jm.jm_Przelicznik AS przelicznik_min,
       c.tc_CenaNetto0 AS cena_zakupu, c.tc_CenaNetto1 AS cena_sprzedazy,
       ISNULL(st.stan, 0) AS stan, ISNULL(st.rez, 0) AS rez, ISNULL(st.min_mag, 0) AS min_mag,
       ISNULL(w.wartosc, 0) AS wartosc, w.najstarsza, pr.ostatnie_przyjecie,
       ISNULL(sp.ilosc, 0) AS sprzedano, ISNULL(sp.netto, 0) AS netto, ISNULL(sp.koszt, 0) AS koszt, ISNULL(sp.dokumenty, 0) AS dokumenty,
       ISNULL(sp.ilosc_poprz, 0) AS sprzedano_poprz,
       ISNULL(rw.ilosc, 0) AS zuzycie_rw,
       ls.ostatnia AS ostatnia_sprzedaz,
       ISNULL(zd.ilosc, 0) AS w_drodze
FROM dbo.tw__Towar t
LEFT JOIN dbo.sl_GrupaTw gt ON gt.grt_Id = t.tw_IdGrupa
LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = t.tw_Id
LEFT JOIN dbo.tw_JednMiary jm ON jm.jm_IdTowar = t.tw_Id AND jm.jm_IdJednMiary = t.tw_JednStanMin AND t.tw_JednStanMin <> t.tw_JednMiary
LEFT JOIN (SELECT st_TowId, SUM(st_Stan) AS stan, SUM(st_StanRez) AS rez, SUM(st_StanMin) AS min_mag
           FROM dbo.tw_Stan WHERE (@mag IS NULL OR st_MagId = @mag) GROUP BY st_TowId) st ON st.st_TowId = t.tw_Id
LEFT JOIN (SELECT A.mr_TowId, SUM(dbo.fnInsMul(A.mr_Pozostalo, W.mw_Cena, 2)) AS wartosc, MIN(A.mr_Data) AS najstarsza
           FROM dbo.dok_MagRuch A
           JOIN dbo.vwDokMagWart W ON A.mr_SeriaId = W.mw_SeriaId
           WHERE A.mr_Pozostalo > 0 AND A.mr_MagId IS NOT NULL AND (@mag IS NULL OR A.mr_MagId = @mag)
             AND W.mw_PozId IN (SELECT TOP 1 T2.mw_PozId FROM dbo.vwDokMagWart T2 WHERE T2.mw_SeriaId = W.mw_SeriaId ORDER BY T2.mw_Data DESC, T2.mw_PozId DESC)
           GROUP BY A.mr_TowId) w ON w.mr_TowId = t.tw_Id
LEFT JOIN (SELECT A.mr_TowId, MAX(A.mr_Data) AS ostatnie_przyjecie
           FROM dbo.dok_MagRuch A
           WHERE A.mr_MagId IS NOT NULL AND (@mag IS NULL OR A.mr_MagId = @mag)
           GROUP BY A.mr_TowId) pr ON pr.mr_TowId = t.tw_Id
LEFT JOIN (SELECT p.ob_TowId,
                  SUM(CASE WHEN d.dok_DataWyst >= @od THEN p.ob_IloscMag * z.znak ELSE 0 END) AS ilosc,
                  SUM(CASE WHEN d.dok_DataWyst >= @od THEN p.ob_WartNetto * z.znak ELSE 0 END) AS netto,
                  SUM(CASE WHEN d.dok_DataWyst >= @od THEN (CASE WHEN p.ob_TowRodzaj = 4 THEN 0 WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag WHEN p.ob_TowRodzaj IN (1, 8) THEN ISNULL(c.tc_CenaNetto0, 0) * p.ob_IloscMag ELSE 0 END) * z.znak ELSE 0 END) AS koszt,
                  COUNT(DISTINCT CASE WHEN d.dok_DataWyst >= @od THEN d.dok_Id END) AS dokumenty,
                  SUM(CASE WHEN d.dok_DataWyst < @od THEN p.ob_IloscMag * z.znak ELSE 0 END) AS ilosc_poprz
           FROM dbo.dok__Dokument d
           JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id
           CROSS APPLY (SELECT CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END AS znak) z
           LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = p.ob_TowId
           WHERE d.dok_Status = 1
  AND ((d.dok_Typ = 2 AND (d.dok_Podtyp IN (0, 2, 5) OR (d.dok_Podtyp = 3 AND d.dok_StatusEx = 1)))
    OR d.dok_Typ IN (4, 62)
    OR (d.dok_Typ IN (6, 67) AND d.dok_Podtyp IN (0, 1))
    OR (d.dok_Typ = 21 AND d.dok_Podtyp IN (0, 1, 2, 3))
    OR (d.dok_Typ = 14 AND d.dok_Podtyp IN (0, 1)))
             AND d.dok_DataWyst >= @odPoprz AND d.dok_DataWyst < @doPlus1
             AND (@mag IS NULL OR d.dok_MagId = @mag)
           GROUP BY p.ob_TowId) sp ON sp.ob_TowId = t.tw_Id
LEFT JOIN (SELECT p.ob_TowId, SUM(p.ob_IloscMag) AS ilosc
           FROM dbo.dok__Dokument d
           JOIN dbo.dok_Pozycja p ON p.ob_DokMagId = d.dok_Id
           WHERE d.dok_Status IN (1, 4) AND d.dok_Typ = 13
             AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @doPlus1
             AND (@mag IS NULL OR d.dok_MagId = @mag)
           GROUP BY p.ob_TowId) rw ON rw.ob_TowId = t.tw_Id
LEFT JOIN (SELECT p.ob_TowId, MAX(d.dok_DataWyst) AS ostatnia
           FROM dbo.dok_Pozycja p
           JOIN dbo.dok__Dokument d ON d.dok_Id = p.ob_DokHanId AND d.dok_Status = 1 AND d.dok_Typ IN (2, 21, 4, 62)
           WHERE (@mag IS NULL OR d.dok_MagId = @mag)
           GROUP BY p.ob_TowId) ls ON ls.ob_TowId = t.tw_Id
LEFT JOIN (SELECT p.ob_TowId, SUM(p.ob_IloscMag) AS ilosc
           FROM dbo.dok_Pozycja p
           JOIN dbo.dok__Dokument d ON d.dok_Id = p.ob_DokHanId AND d.dok_Typ = 15 AND d.dok_Status IN (5, 6, 7)
           WHERE (@mag IS NULL OR d.dok_MagId = @mag)
           GROUP BY p.ob_TowId) zd ON zd.ob_TowId = t.tw_Id
WHERE t.tw_Usuniety = 0
  AND (@wszystkieRodzaje = 1 OR t.tw_Rodzaj = 1)
  AND (@grupa IS NULL OR t.tw_IdGrupa = @grupa)
  AND (ISNULL(st.stan, 0) <> 0 OR ISNULL(w.wartosc, 0) <> 0 OR ISNULL(sp.ilosc, 0) <> 0 OR ISNULL(rw.ilosc, 0) <> 0
    OR (@przeszlosc = 1 AND EXISTS (SELECT 1 FROM dbo.dok_MagRuch A
           WHERE A.mr_TowId = t.tw_Id AND A.mr_MagId IS NOT NULL AND A.mr_Data < @doPlus1 AND (@mag IS NULL OR A.mr_MagId = @mag)
             AND A.mr_Ilosc > (SELECT ISNULL(SUM(C.mr_Ilosc), 0) FROM dbo.dok_MagRuch C WHERE C.mr_DoId = A.mr_Id AND C.mr_Data < @doPlus1))))
OPTION (RECOMPILE)", ParametryListy(par), par.LimitCzasuSek, anulowanie);

            // Capacity is preset to the row count, since every row becomes exactly one
            // WierszAnalizy.
            var wiersze = new List<WierszAnalizy>(tabela.Rows.Count);
            foreach (DataRow r in tabela.Rows)
                wiersze.Add(ZWiersza(r));

            // StanNaKoniecOkresu is filled only here. Otherwise it stays unset and Wylicz falls
            // back to the current stock and value.
            if (par.OkresWPrzeszlosci)
            {
                postep?.Report("Odtwarzanie stanu i wartości magazynu na " + par.DataDo.ToString("dd.MM.yyyy") + "...");
                DoliczStanNaKoniecOkresu(dane, par, wiersze, anulowanie);
            }

            // Last cancellation point; Wylicz is pure in-memory work.
            anulowanie.ThrowIfCancellationRequested();
            Wylicz(wiersze, par);

            // Filtering runs after Wylicz, so it uses StanAnalizy, which is the period-end stock
            // in past mode. ABC classes were already assigned over the full list, so removing rows
            // does not change them.
            if (par.TylkoZeStanem)
                wiersze.RemoveAll(w => w.StanAnalizy <= 0m);

            return wiersze;
        }

        private static Dictionary<string, object> ParametryListy(ParametryAnalizy par) =>
            new Dictionary<string, object>
            {
                { "od", par.DataOd.Date },
                { "doPlus1", par.DataDo.Date.AddDays(1) },
                { "odPoprz", par.DataOdPoprzedni },
                { "mag", par.MagazynId ?? (object)null },
                { "grupa", par.GrupaId ?? (object)null },
                { "wszystkieRodzaje", par.WszystkieRodzaje },
                { "przeszlosc", par.OkresWPrzeszlosci }
            };

        /// <summary>
        /// Maps one result row; aggregate columns go through Liczba with a 0 fallback, while date
        /// columns stay null when the product has no such movement.
        /// </summary>
        private static WierszAnalizy ZWiersza(DataRow r)
        {
            // The unit join matches only when the min-stock unit differs from the base unit. A
            // missing or non-positive factor therefore becomes 1.
            decimal? przeliczOdBazowej = Liczba(r["przelicznik_min"]);
            return new WierszAnalizy
            {
                TowarId = Convert.ToInt32(r["tw_Id"]),
                Symbol = Tekst(r["tw_Symbol"]),
                Nazwa = Tekst(r["tw_Nazwa"]),
                RodzajKod = Convert.ToInt32(r["tw_Rodzaj"]),
                Grupa = Tekst(r["grt_Nazwa"]),
                Jm = Tekst(r["tw_JednMiary"]),
                Zablokowany = r["tw_Zablokowany"] != DBNull.Value && Convert.ToBoolean(r["tw_Zablokowany"]),
                CzasDostawyDni = Convert.ToInt32(r["czas_dostawy"]),
                JmStanuMin = Tekst(r["tw_JednStanMin"]),
                PrzelicznikJmStanuMin = przeliczOdBazowej.HasValue && przeliczOdBazowej.Value > 0 ? przeliczOdBazowej.Value : 1m,
                StanMinWJm = Liczba(r["tw_StanMin"]),
                CenaZakupuKartoteka = Liczba(r["cena_zakupu"]),
                CenaSprzedazyKartoteka = Liczba(r["cena_sprzedazy"]),
                StanBiezacy = Liczba(r["stan"]) ?? 0m,
                Rezerwacje = Liczba(r["rez"]) ?? 0m,
                StanMinMagazyn = Liczba(r["min_mag"]) ?? 0m,
                WartoscBiezaca = Liczba(r["wartosc"]) ?? 0m,
                NajstarszaPartia = Data(r["najstarsza"]),
                OstatniePrzyjecie = Data(r["ostatnie_przyjecie"]),
                Sprzedano = Liczba(r["sprzedano"]) ?? 0m,
                SprzedazNetto = Liczba(r["netto"]) ?? 0m,
                KosztSprzedanych = Liczba(r["koszt"]) ?? 0m,
                DokumentySprzedazy = Convert.ToInt32(r["dokumenty"]),
                SprzedanoPoprzedni = Liczba(r["sprzedano_poprz"]) ?? 0m,
                ZuzycieRw = Liczba(r["zuzycie_rw"]) ?? 0m,
                OstatniaSprzedaz = Data(r["ostatnia_sprzedaz"]),
                WDrodze = Liczba(r["w_drodze"]) ?? 0m
            };
        }

        /// <summary>Doklejenie stanu i wartości magazynu na koniec okresu (gdy koniec okresu jest w przeszłości).</summary>
        private static void DoliczStanNaKoniecOkresu(DanePolaczenia dane, ParametryAnalizy par,
                                                     List<WierszAnalizy> wiersze, CancellationToken anulowanie)
        {
            // Passing null as the product id fetches every product in one query instead of one
            // query per row.
            var stany = StanNaDzien(dane, par.DataDo, par.MagazynId, null, par.LimitCzasuSek, anulowanie);
            foreach (var w in wiersze)
            {
                if (stany.TryGetValue(w.TowarId, out var sw))
                {
                    w.StanNaKoniecOkresu = sw.Stan;
                    w.WartoscNaKoniecOkresu = sw.Wartosc;
                }
                else
                {
                    // A product with no open receipt at that date has nothing left, so it gets 0
                    // rather than null. Null would make Wylicz use the current stock instead.
                    w.StanNaKoniecOkresu = 0m;
                    w.WartoscNaKoniecOkresu = 0m;
                }
            }
        }

        /// <summary>Stan i wartość towarów na dany dzień: przychody minus rozchody do dnia włącznie.</summary>
        public static Dictionary<int, StanIWartosc> StanNaDzien(DanePolaczenia dane, DateTime dzien,
                                                                int? magazynId, int? towarId,
                                                                int limitSek, CancellationToken anulowanie)
        {
            // dzienPlus1 makes the day inclusive, in the same way as doPlus1 in ParametryListy.
            var p = new Dictionary<string, object>
            {
                { "dzienPlus1", dzien.Date.AddDays(1) },
                { "mag", magazynId ?? (object)null },
                { "tw", towarId ?? (object)null }
            };
            // For each receipt movement A before the day's end, R sums the movements pointing to
            // it through mr_DoId up to that point. Only positive remainders count. Each remainder
            // is priced with the latest valuation of its series up to the day, with ties broken by
            // the highest PozId. Example: a receipt of 10 with 4 taken out leaves 6, valued by
            // fnInsMul with the series price.
            var tabela = BazaSubiekta.WykonajTabele(dane,
                @"
SELECT A.mr_TowId, SUM(A.mr_Ilosc - ISNULL(R.mr_ilosc, 0)) AS stan, SUM(dbo.fnInsMul(A.mr_Ilosc - ISNULL(R.mr_ilosc, 0), W.mw_Cena, 2)) AS wartosc
FROM dbo.dok_MagRuch A
JOIN dbo.vwDokMagWart W ON A.mr_SeriaId = W.mw_SeriaId
LEFT JOIN (SELECT ISNULL(SUM(C.mr_Ilosc), 0) AS mr_ilosc, C.mr_DoId FROM dbo.dok_MagRuch C WHERE C.mr_Data < @dzienPlus1 GROUP BY C.mr_DoId) R ON R.mr_DoId = A.mr_Id
WHERE A.mr_MagId IS NOT NULL AND A.mr_Data < @dzienPlus1 AND A.mr_Ilosc > ISNULL(R.mr_ilosc, 0)
  AND (@mag IS NULL OR A.mr_MagId = @mag)
  AND (@tw IS NULL OR A.mr_TowId = @tw)
  AND W.mw_PozId IN (SELECT TOP 1 T2.mw_PozId FROM dbo.vwDokMagWart T2 WHERE T2.mw_SeriaId = W.mw_SeriaId AND T2.mw_Data < @dzienPlus1 ORDER BY T2.mw_Data DESC, T2.mw_PozId DESC)
GROUP BY A.mr_TowId
OPTION (RECOMPILE)", p, limitSek, anulowanie);
            // GROUP BY mr_TowId gives one row per product, so each key is written once.
            var wynik = new Dictionary<int, StanIWartosc>(tabela.Rows.Count);
            foreach (DataRow r in tabela.Rows)
                wynik[Convert.ToInt32(r["mr_TowId"])] = new StanIWartosc
                {
                    Stan = Liczba(r["stan"]) ?? 0m,
                    Wartosc = Liczba(r["wartosc"]) ?? 0m
                };
            return wynik;
        }

        /// <summary>Wyliczenie wszystkich pochodnych (klasa rotacji, dni zapasu, średnia dzienna, klasa ABC).</summary>
        public static void Wylicz(List<WierszAnalizy> wiersze, ParametryAnalizy par)
        {
            // DniOkresu is the divisor for the daily average below.
            int dni = par.DniOkresu;
            DateTime dzis = par.Dzis.Date;

            foreach (var w in wiersze)
            {
                // The period-end figures win when present (past mode); otherwise the current stock
                // and value are used.
                w.StanAnalizy = w.StanNaKoniecOkresu ?? w.StanBiezacy;
                w.WartoscAnalizy = w.WartoscNaKoniecOkresu ?? w.WartoscBiezaca;
                // RW consumption counts toward outflow only when RotacjaZRw is set. Wspolczynnik
                // and ZmianaSprzedazyProc below use sales alone.
                w.Rozchod = w.Sprzedano + (par.RotacjaZRw ? w.ZuzycieRw : 0m);
                // Example: an outflow of 90 over 30 days gives 3 per day. With a stock of 45 that
                // is 15.0 days of stock; negative stock is clamped to 0.
                w.SredniaDzienna = w.Rozchod > 0 ? w.Rozchod / dni : 0m;
                w.DniZapasu = w.SredniaDzienna > 0 ? (decimal?)Math.Round(Math.Max(0m, w.StanAnalizy) / w.SredniaDzienna, 1) : null;
                // Rotation is cost of goods sold over stock value. Example: 1200 / 400 = 3.00. It
                // is null when the value is not positive.
                w.Rotacja = w.WartoscAnalizy > 0 ? (decimal?)Math.Round(w.KosztSprzedanych / w.WartoscAnalizy, 2) : null;
                w.Wspolczynnik = w.Sprzedano > 0 ? (decimal?)Math.Round(w.StanAnalizy / w.Sprzedano, 2) : null;
                // Day counts are measured from par.Dzis, not from the period end.
                w.DniBezSprzedazy = w.OstatniaSprzedaz.HasValue ? (int?)(dzis - w.OstatniaSprzedaz.Value.Date).TotalDays : null;
                w.WiekZapasuDni = w.NajstarszaPartia.HasValue ? (int?)(dzis - w.NajstarszaPartia.Value.Date).TotalDays : null;
                // Example: 50 sold in the previous window and 40 now gives -20.0.
                w.ZmianaSprzedazyProc = w.SprzedanoPoprzedni > 0
                    ? (decimal?)Math.Round((w.Sprzedano - w.SprzedanoPoprzedni) / w.SprzedanoPoprzedni * 100m, 1) : null;
                // Without positive stock and value, the catalogue purchase price is used instead,
                // and that price may itself be null.
                w.SredniaCenaPartii = w.StanAnalizy > 0 && w.WartoscAnalizy > 0
                    ? (decimal?)Math.Round(w.WartoscAnalizy / w.StanAnalizy, 4) : w.CenaZakupuKartoteka;

                // The class is set after DniZapasu and Rozchod because Klasyfikuj reads them.
                // PropozycjaStanow then receives a row with all derived fields filled.
                w.Klasa = Klasyfikuj(w, par);
                PropozycjaStanow.Wylicz(w, par);
            }

            // ABC needs totals over the whole list, so it runs after the per-row loop.
            PrzypiszAbc(wiersze);
        }

        /// <summary>
        /// The order of checks matters. Kinds 2 and 16 are excluded first, then missing stock, then
        /// stock with no outflow. When Rozchod &gt; 0, DniZapasu is non-null. The higher threshold
        /// is tested first, so with thresholds 90 and 180, a value of 120 gives Wolny and 200 gives
        /// BardzoWolny.
        /// </summary>
        private static EKlasaRotacji Klasyfikuj(WierszAnalizy w, ParametryAnalizy par)
        {
            if (w.RodzajKod == 2 || w.RodzajKod == 16)
                return EKlasaRotacji.NieDotyczy;
            if (w.StanAnalizy <= 0m)
                return EKlasaRotacji.BrakNaStanie;
            if (w.Rozchod <= 0m)
                return EKlasaRotacji.MartwyZapas;
            if (w.DniZapasu > par.ProgBardzoWolnyDni)
                return EKlasaRotacji.BardzoWolny;
            if (w.DniZapasu > par.ProgWolnyDni)
                return EKlasaRotacji.Wolny;
            return EKlasaRotacji.Normalny;
        }

        /// <summary>ABC wg skumulowanej sprzedaży netto za okres. Przy remisie kolejność wyznacza ID.</summary>
        private static void PrzypiszAbc(List<WierszAnalizy> wiersze)
        {
            // Only positive net sales take part. Sorting by TowarId on equal sales makes the
            // result repeatable.
            var ze = wiersze.Where(w => w.SprzedazNetto > 0m)
                            .OrderByDescending(w => w.SprzedazNetto).ThenBy(w => w.TowarId).ToList();
            decimal razem = ze.Sum(w => w.SprzedazNetto);
            decimal skumulowane = 0m;
            foreach (var w in ze)
            {
                // The share is taken before the product's own sales are added, so the top seller
                // is always A. Example: sales of 70, 20 and 10 give shares of 0, 0.70 and 0.90, so
                // the classes are A, A and B. razem is positive whenever the loop runs.
                decimal udzial = razem > 0m ? skumulowane / razem : 0m;
                w.KlasaAbc = udzial < ProgA ? "A" : udzial < ProgB ? "B" : "C";
                skumulowane += w.SprzedazNetto;
            }
            // Products without positive net sales are marked "-" instead of a class.
            foreach (var w in wiersze)
                if (w.SprzedazNetto <= 0m)
                    w.KlasaAbc = "-";
        }

        /// <summary>Pobieranie wartości z komórki; NULL i DBNull dają wartość pustą.</summary>
        internal static string Tekst(object o) => o != null && o != DBNull.Value ? Convert.ToString(o).Trim() : "";
        /// <summary>
        /// Convert.ToDecimal throws on a non-numeric value; only null and DBNull become null.
        /// </summary>
        internal static decimal? Liczba(object o) => o != null && o != DBNull.Value ? (decimal?)Convert.ToDecimal(o) : null;
        /// <summary>
        /// As with Liczba, only null and DBNull become null.
        /// </summary>
        internal static DateTime? Data(object o) => o != null && o != DBNull.Value ? (DateTime?)Convert.ToDateTime(o) : null;
    }

    /// <summary>Pozycja słownika (magazyn, grupa) z pozycją "(wszystkie)".</summary>
    public sealed class PozycjaSlownika
    {
        /// <summary>Null = "(wszystkie)".</summary>
        public int? Id { get; set; }
        /// <summary>
        /// Display text built by SlownikiPodmiotu and returned by ToString.
        /// </summary>
        public string Nazwa { get; set; }
        /// <summary>
        /// Set only for warehouses, from mag_Glowny; false for groups and for the "(wszystkie)"
        /// entry.
        /// </summary>
        public bool Glowny { get; set; }
        public override string ToString() => Nazwa;
    }

    /// <summary>Operator Subiekta (pd_Uzytkownik).</summary>
    public sealed class OperatorSubiekta
    {
        public int Id { get; set; }
        public string Identyfikator { get; set; }
        public string Imie { get; set; }
        public string Nazwisko { get; set; }
        /// <summary>
        /// Surname first; Trim removes the stray space when either part is empty.
        /// </summary>
        public string NazwaSfery => (Nazwisko + " " + Imie).Trim();
        public override string ToString() => NazwaSfery;
    }

    /// <summary>
    /// Builds the picker lists for warehouses, groups and operators straight from the database. The
    /// queries run without cancellation.
    /// </summary>
    public static class SlownikiPodmiotu
    {
        public const string Wszystkie = "(wszystkie)";

        public static List<PozycjaSlownika> Magazyny(DanePolaczenia dane, int limitSek)
        {
            // The first entry has a null Id, which ParametryListy passes as SQL NULL, meaning no
            // warehouse filter.
            var wynik = new List<PozycjaSlownika> { new PozycjaSlownika { Id = null, Nazwa = Wszystkie } };
            var t = BazaSubiekta.WykonajTabele(dane, "SELECT mag_Id, mag_Symbol, mag_Nazwa, mag_Glowny FROM dbo.sl_Magazyn ORDER BY mag_Symbol", null, limitSek, default(CancellationToken));
            foreach (DataRow r in t.Rows)
            {
                var symbol = SilnikAnalizy.Tekst(r["mag_Symbol"]);
                var nazwa = SilnikAnalizy.Tekst(r["mag_Nazwa"]);
                // The name is the symbol alone when the name is empty or equal to the symbol,
                // otherwise "symbol - name".
                wynik.Add(new PozycjaSlownika
                {
                    Id = (int)r["mag_Id"],
                    Nazwa = string.IsNullOrEmpty(nazwa) || nazwa == symbol ? symbol : symbol + " - " + nazwa,
                    Glowny = r["mag_Glowny"] != DBNull.Value && (bool)r["mag_Glowny"]
                });
            }
            return wynik;
        }

        public static List<PozycjaSlownika> Grupy(DanePolaczenia dane, int limitSek)
        {
            // Same "(wszystkie)" entry as for warehouses, giving no group filter.
            var wynik = new List<PozycjaSlownika> { new PozycjaSlownika { Id = null, Nazwa = Wszystkie } };
            var t = BazaSubiekta.WykonajTabele(dane, "SELECT grt_Id, grt_Nazwa FROM dbo.sl_GrupaTw ORDER BY grt_Nazwa", null, limitSek, default(CancellationToken));
            foreach (DataRow r in t.Rows)
                wynik.Add(new PozycjaSlownika { Id = (int)r["grt_Id"], Nazwa = SilnikAnalizy.Tekst(r["grt_Nazwa"]) });
            return wynik;
        }

        public static List<OperatorSubiekta> Operatorzy(DanePolaczenia dane, int limitSek)
        {
            // Operators get no "(wszystkie)" entry, and only users with uz_Status = 1 are listed.
            var wynik = new List<OperatorSubiekta>();
            var t = BazaSubiekta.WykonajTabele(dane, "SELECT uz_Id, uz_Identyfikator, uz_Imie, uz_Nazwisko FROM dbo.pd_Uzytkownik WHERE uz_Status = 1 ORDER BY uz_Nazwisko, uz_Imie", null, limitSek, default(CancellationToken));
            foreach (DataRow r in t.Rows)
                wynik.Add(new OperatorSubiekta
                {
                    Id = (int)r["uz_Id"],
                    Identyfikator = SilnikAnalizy.Tekst(r["uz_Identyfikator"]),
                    Imie = SilnikAnalizy.Tekst(r["uz_Imie"]),
                    Nazwisko = SilnikAnalizy.Tekst(r["uz_Nazwisko"])
                });
            return wynik;
        }
    }
}
