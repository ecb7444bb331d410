/*
 * Writes analysis rows to an .xlsx sheet with EPPlus. The sheet has an optional italic
 * description, then a header row taken from the column list, then one row per item whose cells
 * come from each column's Wartosc function. Zapisz lays out the sheet, WypelnijWiersz fills each
 * row using formats from FormatExcela, and ZapiszAtomowo stores the workbook through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using TowarySlaboRotujace.Dane.Analiza;

namespace TowarySlaboRotujace.Dane.Eksport
{
    /// <summary>
    /// Eksport listy do .xlsx przez EPPlus. Plik jest najpierw zapisywany obok jako .tmp,
    /// a dopiero potem podmienia plik docelowy.
    /// </summary>
    public static class EksportExcel
    {
        public static void Zapisz(string sciezka, IList<KolumnaListy> kolumny, IEnumerable<WierszAnalizy> wiersze, string opisAnalizy)
        {
            using (ExcelPackage excel = new ExcelPackage())
            {
                ExcelWorksheet arkusz = excel.Workbook.Worksheets.Add("Towary słabo rotujące");
                int wiersz = 1;

                // Opis analizy na arkuszu nad tabelą
                if (!string.IsNullOrEmpty(opisAnalizy))
                {
                    arkusz.Cells[wiersz, 1].Value = opisAnalizy;
                    arkusz.Cells[wiersz, 1].Style.Font.Italic = true;
                    // Skipping two rows leaves one blank line, so the header lands on row 3
                    // instead of row 1.
                    wiersz += 2;
                }

                int wierszNagłówkaTabeli = wiersz;

                for (int k = 0; k < kolumny.Count; k++)
                {
                    ExcelRange komórka = arkusz.Cells[wierszNagłówkaTabeli, k + 1];
                    komórka.Value = kolumny[k].Naglowek;
                    komórka.Style.Font.Bold = true;
                    komórka.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    komórka.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(221, 235, 247));
                }

                foreach (WierszAnalizy w in wiersze)
                {
                    // wiersz is advanced before each call. It ends on the last data row, or stays
                    // on the header row when there are no items.
                    WypelnijWiersz(arkusz, ++wiersz, kolumny, w);
                }

                // The filter is added only when at least one data row was written.
                if (wiersz > wierszNagłówkaTabeli)
                {
                    arkusz.Cells[wierszNagłówkaTabeli, 1, wiersz, kolumny.Count].AutoFilter = true;
                }

                // Freezes everything above the first data row, so the header and any description
                // stay visible while scrolling.
                arkusz.View.FreezePanes(wierszNagłówkaTabeli + 1, 1);
                // Columns fit their content but stay between 8 and 60 character widths.
                for (int k = 1; k <= kolumny.Count; k++) arkusz.Column(k).AutoFit(8, 60);

                ZapiszAtomowo(excel, sciezka);
            }
        }

        private static void WypelnijWiersz(ExcelWorksheet arkusz, int wiersz, IList<KolumnaListy> kolumny, WierszAnalizy w)
        {
            for (int k = 0; k < kolumny.Count; k++)
            {
                object wartość = kolumny[k].Wartosc(w);
                // A null value leaves the cell empty and unformatted.
                if (wartość == null) continue;
                ExcelRange komórka = arkusz.Cells[wiersz, k + 1];
                komórka.Value = wartość; // liczby i daty trafiają do komórki jako wartości; format nadawany osobno
                string format = FormatExcela(kolumny[k].Format);
                if (format != null) komórka.Style.Numberformat.Format = format;
            }
        }

        private static string FormatExcela(EFormat f)
        {
            switch (f)
            {
                case EFormat.Kwota: return "#,##0.00";
                case EFormat.Ilosc: return "#,##0.####";
                // The percent sign is a quoted literal, so Excel does not multiply by 100: a value
                // of 12.5 shows as "12.5 %".
                case EFormat.Procent: return "0.0\" %\"";
                case EFormat.Liczba: return "#,##0.00";
                case EFormat.Dni: return "#,##0";
                case EFormat.Data: return "yyyy-mm-dd";
                // Text and any unlisted format keep Excel's General format.
                default: return null;
            }
        }

        /// <summary>Zapis do pliku tymczasowego obok, potem Replace/Move — nieudany zapis nie niszczy poprzedniego pliku.</summary>
        private static void ZapiszAtomowo(ExcelPackage excel, string sciezka)
        {
            // The temporary file is the target path with .tmp appended, such as lista.xlsx.tmp. It
            // sits in the same folder, which File.Replace requires.
            string tymczasowy = sciezka + ".tmp";
            excel.SaveAs(new FileInfo(tymczasowy));
            // Replace is called with a null backup path, so no copy of the old file is kept. Move
            // is used when no target file exists yet.
            if (File.Exists(sciezka)) File.Replace(tymczasowy, sciezka, null);
            else File.Move(tymczasowy, sciezka);
        }
    }
}
