/*
 * Exercises EksportExcel.Zapisz against real .xlsx files and reads them back with EPPlus. Each
 * test instance gets its own temp folder, created in the field initializer and removed recursively
 * in Dispose. The tests check the layout with and without a description line, cell values, number
 * formats, and that rewriting a file leaves no other file behind.
 */
using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using TowarySlaboRotujace.Dane.Analiza;
using TowarySlaboRotujace.Dane.Eksport;
using Xunit;

namespace TowarySlaboRotujace.Dane.Tests
{
    public class EksportExcelTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps tests running in parallel from sharing files.
        /// </summary>
        private readonly string _katalog = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eksport_" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_katalog, true);
        }

        private static readonly string[] Kolumny = { "symbol", "stan", "wartosc", "zmiana", "rotacja", "dni_zapasu", "ostatnia_sprz" };

        private static WierszAnalizy Wiersz(string symbol)
        {
            return new WierszAnalizy
            {
                Symbol = symbol, StanAnalizy = 12.5m, WartoscAnalizy = 1234.56m, ZmianaSprzedazyProc = -20.5m,
                Rotacja = 1.25m, DniZapasu = 30m, OstatniaSprzedaz = new DateTime(2026, 3, 15)
            };
        }

        [Fact]
        public void Zapisz_tworzy_arkusz_z_opisem_naglowkami_wartosciami_i_formatami()
        {
            string plik = Path.Combine(_katalog, "lista.xlsx");
            var bezSprzedazy = new WierszAnalizy { Symbol = "T2" };

            // With a description, row 1 holds it, row 3 the headers, and data starts on row 4.
            // Columns are looked up by id through KolumnyListy.Znajdz.
            EksportExcel.Zapisz(plik, Kolumny.Select(KolumnyListy.Znajdz).ToList(), new[] { Wiersz("T1"), bezSprzedazy }, "Opis analizy");

            using (var excel = new ExcelPackage(new FileInfo(plik)))
            {
                var arkusz = excel.Workbook.Worksheets.Single();
                Assert.Equal("Opis analizy", arkusz.Cells[1, 1].Value);
                Assert.Equal(new object[] { "Symbol", "Stan", "Wartość mag.", "Zmiana sprzedaży", "Rotacja", "Dni zapasu", "Ostatnia sprzedaż" },
                    Enumerable.Range(1, 7).Select(k => arkusz.Cells[3, k].Value));
                Assert.Equal("T1", arkusz.Cells[4, 1].Value);
                Assert.Equal(12.5, arkusz.Cells[4, 2].GetValue<double>());
                Assert.Equal(1234.56, arkusz.Cells[4, 3].GetValue<double>());
                Assert.Equal(new DateTime(2026, 3, 15), arkusz.Cells[4, 7].GetValue<DateTime>());
                // Formats for columns 2 to 7: quantity with up to four decimals, money with two,
                // change with one decimal and a literal " %", rotation with two, days as a whole
                // number, and the date as yyyy-mm-dd.
                Assert.Equal(new[] { "#,##0.####", "#,##0.00", "0.0\" %\"", "#,##0.00", "#,##0", "yyyy-mm-dd" },
                    Enumerable.Range(2, 6).Select(k => arkusz.Cells[4, k].Style.Numberformat.Format));
                // For the row with no values set, the rotation cell is empty while stock reads
                // back as 0.0.
                Assert.Null(arkusz.Cells[5, 5].Value);
                Assert.Equal(0.0, arkusz.Cells[5, 2].GetValue<double>());
            }
        }

        [Fact]
        public void Zapisz_podmienia_istniejacy_plik_bez_pozostawiania_tymczasowego()
        {
            string plik = Path.Combine(_katalog, "lista.xlsx");
            var kolumny = new[] { KolumnyListy.Znajdz("symbol") };

            // With a null description the header moves to row 1 and data to row 2.
            EksportExcel.Zapisz(plik, kolumny, new[] { Wiersz("STARY") }, null);
            EksportExcel.Zapisz(plik, kolumny, new[] { Wiersz("NOWY") }, null);

            using (var excel = new ExcelPackage(new FileInfo(plik)))
            {
                var arkusz = excel.Workbook.Worksheets.Single();
                Assert.Equal("Symbol", arkusz.Cells[1, 1].Value);
                Assert.Equal("NOWY", arkusz.Cells[2, 1].Value);
            }
            // Only the target file remains, so nothing temporary is left after the replace.
            Assert.Equal(new[] { plik }, Directory.GetFiles(_katalog));
        }
    }
}
