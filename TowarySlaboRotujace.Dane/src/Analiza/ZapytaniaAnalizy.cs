/*
 * SQL text for the stock-rotation analysis, stored as constants and run with named parameters. The
 * three fragments at the top are spliced into Lista and SprzedazMiesiecznie so both count sales
 * the same way. DokumentySprzedazy selects documents with status 1 of the listed types and
 * subtypes. ZnakSprzedazy flips the position sign for document type 14. KosztPozycji gives zero
 * for product kind 4, the warehouse value when the position has a warehouse document, and
 * kartoteka purchase price times quantity for kinds 1 and 8; it expects tw_Cena aliased as c.
 * Throughout, a NULL @mag means all warehouses, and end bounds use a strict less-than.
 */
namespace TowarySlaboRotujace.Dane.Analiza
{
    /// <summary>Zapytania SQL analizy.</summary>
    public static class ZapytaniaAnalizy
    {
        /// <summary>Warunek na dokumenty sprzedaży i zwrotów.</summary>
        public const string DokumentySprzedazy =
            "d.dok_Status = 1\n" +
            "  AND ((d.dok_Typ = 2 AND (d.dok_Podtyp IN (0, 2, 5) OR (d.dok_Podtyp = 3 AND d.dok_StatusEx = 1)))\n" +
            "    OR d.dok_Typ IN (4, 62)\n" +
            "    OR (d.dok_Typ IN (6, 67) AND d.dok_Podtyp IN (0, 1))\n" +
            "    OR (d.dok_Typ = 21 AND d.dok_Podtyp IN (0, 1, 2, 3))\n" +
            "    OR (d.dok_Typ = 14 AND d.dok_Podtyp IN (0, 1)))";

        /// <summary>Znak pozycji sprzedaży.</summary>
        public const string ZnakSprzedazy = "CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END";

        /// <summary>Koszt pozycji sprzedaży.</summary>
        public const string KosztPozycji = "CASE WHEN p.ob_TowRodzaj = 4 THEN 0 WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag WHEN p.ob_TowRodzaj IN (1, 8) THEN ISNULL(c.tc_CenaNetto0, 0) * p.ob_IloscMag ELSE 0 END";

        public const string Lista =
            "\nSELECT t.tw_Id, t.tw_Symbol, t.tw_Nazwa, t.tw_Rodzaj, t.tw_JednMiary, ISNULL(t.tw_JednStanMin, '') AS tw_JednStanMin,\n" +
            "       t.tw_StanMin, ISNULL(t.tw_CzasDostawy, 0) AS czas_dostawy, t.tw_Zablokowany, gt.grt_Nazwa,\n" +
            "       jm.jm_Przelicznik AS przelicznik_min,\n" +
            "       c.tc_CenaNetto0 AS cena_zakupu, c.tc_CenaNetto1 AS cena_sprzedazy,\n" +
            "       ISNULL(st.stan, 0) AS stan, ISNULL(st.rez, 0) AS rez, ISNULL(st.min_mag, 0) AS min_mag,\n" +
            "       ISNULL(w.wartosc, 0) AS wartosc, w.najstarsza, pr.ostatnie_przyjecie,\n" +
            "       ISNULL(sp.ilosc, 0) AS sprzedano, ISNULL(sp.netto, 0) AS netto, ISNULL(sp.koszt, 0) AS koszt, ISNULL(sp.dokumenty, 0) AS dokumenty,\n" +
            "       ISNULL(sp.ilosc_poprz, 0) AS sprzedano_poprz,\n" +
            "       ISNULL(rw.ilosc, 0) AS zuzycie_rw,\n" +
            "       ls.ostatnia AS ostatnia_sprzedaz,\n" +
            "       ISNULL(zd.ilosc, 0) AS w_drodze\n" +
            "FROM dbo.tw__Towar t\n" +
            "LEFT JOIN dbo.sl_GrupaTw gt ON gt.grt_Id = t.tw_IdGrupa\n" +
            "LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = t.tw_Id\n" +
            "LEFT JOIN dbo.tw_JednMiary jm ON jm.jm_IdTowar = t.tw_Id AND jm.jm_IdJednMiary = t.tw_JednStanMin AND t.tw_JednStanMin <> t.tw_JednMiary\n" +
            "LEFT JOIN (SELECT st_TowId, SUM(st_Stan) AS stan, SUM(st_StanRez) AS rez, SUM(st_StanMin) AS min_mag\n" +
            "           FROM dbo.tw_Stan WHERE (@mag IS NULL OR st_MagId = @mag) GROUP BY st_TowId) st ON st.st_TowId = t.tw_Id\n" +
            "LEFT JOIN (SELECT A.mr_TowId, SUM(dbo.fnInsMul(A.mr_Pozostalo, W.mw_Cena, 2)) AS wartosc, MIN(A.mr_Data) AS najstarsza\n" +
            "           FROM dbo.dok_MagRuch A\n" +
            "           JOIN dbo.vwDokMagWart W ON A.mr_SeriaId = W.mw_SeriaId\n" +
            "           WHERE A.mr_Pozostalo > 0 AND A.mr_MagId IS NOT NULL AND (@mag IS NULL OR A.mr_MagId = @mag)\n" +
            "             AND W.mw_PozId IN (SELECT TOP 1 T2.mw_PozId FROM dbo.vwDokMagWart T2 WHERE T2.mw_SeriaId = W.mw_SeriaId ORDER BY T2.mw_Data DESC, T2.mw_PozId DESC)\n" +
            "           GROUP BY A.mr_TowId) w ON w.mr_TowId = t.tw_Id\n" +
            "LEFT JOIN (SELECT A.mr_TowId, MAX(A.mr_Data) AS ostatnie_przyjecie\n" +
            "           FROM dbo.dok_MagRuch A\n" +
            "           WHERE A.mr_MagId IS NOT NULL AND (@mag IS NULL OR A.mr_MagId = @mag)\n" +
            "           GROUP BY A.mr_TowId) pr ON pr.mr_TowId = t.tw_Id\n" +
            "LEFT JOIN (SELECT p.ob_TowId,\n" +
            "                  SUM(CASE WHEN d.dok_DataWyst >= @od THEN p.ob_IloscMag * z.znak ELSE 0 END) AS ilosc,\n" +
            "                  SUM(CASE WHEN d.dok_DataWyst >= @od THEN p.ob_WartNetto * z.znak ELSE 0 END) AS netto,\n" +
            "                  SUM(CASE WHEN d.dok_DataWyst >= @od THEN (" + KosztPozycji + ") * z.znak ELSE 0 END) AS koszt,\n" +
            "                  COUNT(DISTINCT CASE WHEN d.dok_DataWyst >= @od THEN d.dok_Id END) AS dokumenty,\n" +
            "                  SUM(CASE WHEN d.dok_DataWyst < @od THEN p.ob_IloscMag * z.znak ELSE 0 END) AS ilosc_poprz\n" +
            "           FROM dbo.dok__Dokument d\n" +
            "           JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id\n" +
            "           CROSS APPLY (SELECT " + ZnakSprzedazy + " AS znak) z\n" +
            "           LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = p.ob_TowId\n" +
            "           WHERE " + DokumentySprzedazy + "\n" +
            "             AND d.dok_DataWyst >= @odPoprz AND d.dok_DataWyst < @doPlus1\n" +
            "             AND (@mag IS NULL OR d.dok_MagId = @mag)\n" +
            "           GROUP BY p.ob_TowId) sp ON sp.ob_TowId = t.tw_Id\n" +
            "LEFT JOIN (SELECT p.ob_TowId, SUM(p.ob_IloscMag) AS ilosc\n" +
            "           FROM dbo.dok__Dokument d\n" +
            "           JOIN dbo.dok_Pozycja p ON p.ob_DokMagId = d.dok_Id\n" +
            "           WHERE d.dok_Status IN (1, 4) AND d.dok_Typ = 13\n" +
            "             AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @doPlus1\n" +
            "             AND (@mag IS NULL OR d.dok_MagId = @mag)\n" +
            "           GROUP BY p.ob_TowId) rw ON rw.ob_TowId = t.tw_Id\n" +
            "LEFT JOIN (SELECT p.ob_TowId, MAX(d.dok_DataWyst) AS ostatnia\n" +
            "           FROM dbo.dok_Pozycja p\n" +
            "           JOIN dbo.dok__Dokument d ON d.dok_Id = p.ob_DokHanId AND d.dok_Status = 1 AND d.dok_Typ IN (2, 21, 4, 62)\n" +
            "           WHERE (@mag IS NULL OR d.dok_MagId = @mag)\n" +
            "           GROUP BY p.ob_TowId) ls ON ls.ob_TowId = t.tw_Id\n" +
            "LEFT JOIN (SELECT p.ob_TowId, SUM(p.ob_IloscMag) AS ilosc\n" +
            "           FROM dbo.dok_Pozycja p\n" +
            "           JOIN dbo.dok__Dokument d ON d.dok_Id = p.ob_DokHanId AND d.dok_Typ = 15 AND d.dok_Status IN (5, 6, 7)\n" +
            "           WHERE (@mag IS NULL OR d.dok_MagId = @mag)\n" +
            "           GROUP BY p.ob_TowId) zd ON zd.ob_TowId = t.tw_Id\n" +
            "WHERE t.tw_Usuniety = 0\n" +
            "  AND (@wszystkieRodzaje = 1 OR t.tw_Rodzaj = 1)\n" +
            "  AND (@grupa IS NULL OR t.tw_IdGrupa = @grupa)\n" +
            "  AND (ISNULL(st.stan, 0) <> 0 OR ISNULL(w.wartosc, 0) <> 0 OR ISNULL(sp.ilosc, 0) <> 0 OR ISNULL(rw.ilosc, 0) <> 0\n" +
            "    OR (@przeszlosc = 1 AND EXISTS (SELECT 1 FROM dbo.dok_MagRuch A\n" +
            "           WHERE A.mr_TowId = t.tw_Id AND A.mr_MagId IS NOT NULL AND A.mr_Data < @doPlus1 AND (@mag IS NULL OR A.mr_MagId = @mag)\n" +
            "             AND A.mr_Ilosc > (SELECT ISNULL(SUM(C.mr_Ilosc), 0) FROM dbo.dok_MagRuch C WHERE C.mr_DoId = A.mr_Id AND C.mr_Data < @doPlus1))))\n" +
            "OPTION (RECOMPILE)";

        public const string StanNaDzien =
            "\nSELECT A.mr_TowId, SUM(A.mr_Ilosc - ISNULL(R.mr_ilosc, 0)) AS stan, SUM(dbo.fnInsMul(A.mr_Ilosc - ISNULL(R.mr_ilosc, 0), W.mw_Cena, 2)) AS wartosc\n" +
            "FROM dbo.dok_MagRuch A\n" +
            "JOIN dbo.vwDokMagWart W ON A.mr_SeriaId = W.mw_SeriaId\n" +
            "LEFT JOIN (SELECT ISNULL(SUM(C.mr_Ilosc), 0) AS mr_ilosc, C.mr_DoId FROM dbo.dok_MagRuch C WHERE C.mr_Data < @dzienPlus1 GROUP BY C.mr_DoId) R ON R.mr_DoId = A.mr_Id\n" +
            "WHERE A.mr_MagId IS NOT NULL AND A.mr_Data < @dzienPlus1 AND A.mr_Ilosc > ISNULL(R.mr_ilosc, 0)\n" +
            "  AND (@mag IS NULL OR A.mr_MagId = @mag)\n" +
            "  AND (@tw IS NULL OR A.mr_TowId = @tw)\n" +
            "  AND W.mw_PozId IN (SELECT TOP 1 T2.mw_PozId FROM dbo.vwDokMagWart T2 WHERE T2.mw_SeriaId = W.mw_SeriaId AND T2.mw_Data < @dzienPlus1 ORDER BY T2.mw_Data DESC, T2.mw_PozId DESC)\n" +
            "GROUP BY A.mr_TowId\n" +
            "OPTION (RECOMPILE)";

        public const string SprzedazMiesiecznie =
            "\nSELECT YEAR(d.dok_DataWyst) AS rok, MONTH(d.dok_DataWyst) AS miesiac,\n" +
            "       SUM(p.ob_IloscMag * z.znak) AS ilosc, SUM(p.ob_WartNetto * z.znak) AS netto\n" +
            "FROM dbo.dok__Dokument d\n" +
            "JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id\n" +
            "CROSS APPLY (SELECT " + ZnakSprzedazy + " AS znak) z\n" +
            "WHERE " + DokumentySprzedazy + "\n" +
            "  AND p.ob_TowId = @tw\n" +
            "  AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @doPlus1\n" +
            "  AND (@mag IS NULL OR d.dok_MagId = @mag)\n" +
            "GROUP BY YEAR(d.dok_DataWyst), MONTH(d.dok_DataWyst)";

        /// <summary>
        /// Lists every warehouse sorted by symbol, with the mag_Glowny flag returned for each.
        /// </summary>
        public const string Magazyny = "SELECT mag_Id, mag_Symbol, mag_Nazwa, mag_Glowny FROM dbo.sl_Magazyn ORDER BY mag_Symbol";

        public const string Grupy = "SELECT grt_Id, grt_Nazwa FROM dbo.sl_GrupaTw ORDER BY grt_Nazwa";

        /// <summary>
        /// Lists only users with uz_Status = 1, sorted by surname and then first name.
        /// </summary>
        public const string Operatorzy = "SELECT uz_Id, uz_Identyfikator, uz_Imie, uz_Nazwisko FROM dbo.pd_Uzytkownik WHERE uz_Status = 1 ORDER BY uz_Nazwisko, uz_Imie";

        public const string StanyKartotekiDlaListy =
            "\nSELECT t.tw_Id, t.tw_StanMin, ISNULL(t.tw_JednStanMin, '') AS tw_JednStanMin\n" +
            "FROM dbo.tw__Towar t\n" +
            "WHERE t.tw_Id IN (SELECT CONVERT(int, x.v.value('.', 'varchar(12)')) FROM (SELECT CONVERT(xml, '<i>' + REPLACE(@ids, ',', '</i><i>') + '</i>') AS l) a CROSS APPLY a.l.nodes('/i') x(v))";
    }
}
