/*
 * Fills LiveCharts CartesianChart controls for a stock-rotation report. There are three charts: a
 * horizontal bar per rotation class, stock value by age bucket, and a product's monthly sales
 * against stock with four display modes. Each public chart method aggregates already-loaded rows
 * or history with LINQ and then assigns new axes and series to the chart. Calling it again
 * therefore redraws the chart from the given data alone. Colours come from shared static fields
 * and KolorKlasy, and Kompakt formats values in the current culture with thousand and million
 * suffixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
using TowarySlaboRotujace.Dane.Analiza;

namespace TowarySlaboRotujace.Analiza
{
    /// <summary>
    /// Budowanie serii wykresow. Kolory stale w calym raporcie.
    /// </summary>
    public static class Wykresy
    {
        /// <summary>
        /// Akcent colours sales and age columns, Akcent2 colours stock series and the Wolny class,
        /// and Etykiety is the axis label colour.
        /// </summary>
        private static readonly SKColor Akcent = new SKColor(13, 93, 149);
        private static readonly SKColor Akcent2 = new SKColor(241, 147, 9);
        private static readonly SKColor Etykiety = new SKColor(70, 70, 70);

        /// <summary>
        /// This order sets both the order of the series and the order of the Y-axis labels in
        /// Struktura, where the loop index is a position in this array.
        /// </summary>
        public static readonly EKlasaRotacji[] KlasyStruktury = new[]
        {
            EKlasaRotacji.MartwyZapas, EKlasaRotacji.BardzoWolny,
            EKlasaRotacji.Wolny, EKlasaRotacji.Normalny
        };

        /// <summary>
        /// Indexed by the value PrzedzialWieku returns; WiekZapasu sizes its totals array from this
        /// length, so the two must stay in step.
        /// </summary>
        public static readonly string[] PrzedzialyWieku = new[]
            { "do 3 mies.", "3-6 mies.", "6-12 mies.", "ponad 12 mies." };

        public static SKColor KolorKlasy(EKlasaRotacji k)
        {
            // Any class not listed here falls to the grey default.
            switch (k)
            {
                case EKlasaRotacji.MartwyZapas: return new SKColor(198, 40, 40);
                case EKlasaRotacji.BardzoWolny: return new SKColor(244, 81, 30);
                case EKlasaRotacji.Wolny: return Akcent2;
                case EKlasaRotacji.Normalny: return new SKColor(46, 125, 50);
                default: return new SKColor(84, 110, 122);
            }
        }

        /// <summary>
        /// Struktura zapasu: wykres poziomy, jedna wartosc na klase,
        /// kolor wg klasy, wartosci z etykieta.
        /// </summary>
        public static void Struktura(CartesianChart chart, IList<WierszAnalizy> wiersze)
        {
            // Each class gets its own RowSeries so it can have its own colour and legend entry;
            // its values array has one slot per class and only slot i is filled. For Wolny (i = 2)
            // the values are [null, null, v, null]; IgnoresBarPosition keeps that single bar
            // centred on its row instead of offset as in a grouped chart.
            var serie = new List<ISeries>();
            var etykiety = new List<string>();
            for (int i = 0; i < KlasyStruktury.Length; i++)
            {
                var k = KlasyStruktury[i];
                // A class with no rows sums to 0 and still gets its row, with an empty bar.
                double wartosc = (double)wiersze.Where(w => w.Klasa == k)
                    .Sum(w => w.WartoscAnalizy);
                var wartosci = new double?[KlasyStruktury.Length];
                wartosci[i] = wartosc;   // jedna kategoria, jedna wartosc
                serie.Add(new RowSeries<double?>
                {
                    Values = wartosci,
                    Name = WierszAnalizy.OpisKlasy(k),
                    Fill = new SolidColorPaint(KolorKlasy(k)),
                    MaxBarWidth = 26,
                    IgnoresBarPosition = true,
                    DataLabelsFormatter = p => Kompakt(p.Coordinate.PrimaryValue) + " zł"
                });
                etykiety.Add(WierszAnalizy.OpisKlasy(k));
            }
            // IsInverted puts the first class, MartwyZapas, at the top; MinStep 1 with
            // ForceStepToMin gives one label per class row.
            chart.YAxes = new[]
            {
                new Axis
                {
                    Labels = etykiety,
                    TextSize = 11,
                    LabelsPaint = new SolidColorPaint(Etykiety),
                    IsInverted = true,
                    MinStep = 1,
                    ForceStepToMin = true
                }
            };
            chart.XAxes = new[]
            {
                new Axis { Labeler = Kompakt, MinLimit = 0, TextSize = 10 }
            };
            chart.Series = serie;
        }

        /// <summary>Przedzial wieku zapasu.</summary>
        public static int PrzedzialWieku(int? dni)
        {
            // Null or up to 90 days gives 0, 91–180 gives 1, 181–365 gives 2, anything older gives
            // 3; for example 200 days lands in "6-12 mies.". A missing age is counted in the
            // youngest bucket.
            if (!dni.HasValue || dni.Value <= 90) return 0;
            if (dni.Value <= 180) return 1;
            if (dni.Value <= 365) return 2;
            return 3;
        }

        /// <summary>Wiek zapasu, kolumny wg przedzialu.</summary>
        public static void WiekZapasu(CartesianChart chart, IList<WierszAnalizy> wiersze)
        {
            var wartosci = new double[PrzedzialyWieku.Length];
            // Only rows with positive StanAnalizy are counted, and each adds its WartoscAnalizy to
            // its age bucket.
            foreach (var w in wiersze.Where(x => x.StanAnalizy > 0))
                wartosci[PrzedzialWieku(w.WiekZapasuDni)] += (double)w.WartoscAnalizy;

            chart.Series = new ISeries[]
            {
                new ColumnSeries<double>
                {
                    Values = wartosci, Name = "Wartość zapasu",
                    Fill = new SolidColorPaint(Akcent), MaxBarWidth = 40
                }
            };
            chart.XAxes = new[]
            {
                new Axis { Labels = PrzedzialyWieku, TextSize = 10,
                    LabelsPaint = new SolidColorPaint(Etykiety) }
            };
            chart.YAxes = new[]
            {
                new Axis { Labeler = Kompakt, MinLimit = 0, TextSize = 10 }
            };
        }

        /// <summary>
        /// Wykres historii towaru: sprzedaz i zapas na koniec miesiaca.
        /// Przelaczanie rodzaju bez ponownego ladowania danych.
        /// </summary>
        public static void HistoriaTowaru(CartesianChart chart,
            HistoriaTowaru historia, int rodzaj)
        {
            // Three lists kept parallel by month index; case 1 and the Y-axis limit rely on that
            // alignment.
            var etykiety = historia.Miesiace.Select(m => m.Etykieta).ToList();
            var sprzedaz = historia.Miesiace.Select(m => (double)m.Sprzedaz).ToList();
            var zapas = historia.Miesiace.Select(m => (double)m.StanNaKoniec).ToList();

            // Default Y labeler shows grouped numbers with up to three decimals; case 1 replaces
            // it with whole percentages.
            Func<double, string> etyk = v =>
                v.ToString("#,##0.###",
                    System.Globalization.CultureInfo.CurrentCulture);
            ISeries sprzedazSerie, zapasSerie;
            switch (rodzaj)
            {
                case 1:   // struktura 100
                {
                    // Each month's sales and stock become shares of their sum, with negatives
                    // clipped to zero. For sales 30 and stock 90 the sum is 120, giving 25 % and
                    // 75 %, stacked to 100. A zero sum yields 0 for both, avoiding a division by
                    // zero.
                    var sumy = sprzedaz.Select((v, i) =>
                        Math.Max(0, v) + Math.Max(0, zapas[i])).ToList();
                    var sprzedazProc = sprzedaz.Select((v, i) =>
                        sumy[i] > 0 ? Math.Max(0, v) / sumy[i] * 100 : 0).ToList();
                    var zapasProc = zapas.Select((v, i) =>
                        sumy[i] > 0 ? Math.Max(0, v) / sumy[i] * 100 : 0).ToList();
                    sprzedazSerie = new StackedColumnSeries<double>
                    {
                        Values = sprzedazProc, Name = "Sprzedaż (%)",
                        Fill = new SolidColorPaint(Akcent), MaxBarWidth = 40
                    };
                    zapasSerie = new StackedColumnSeries<double>
                    {
                        Values = zapasProc, Name = "Zapas (%)",
                        Fill = new SolidColorPaint(Akcent2), MaxBarWidth = 40
                    };
                    etyk = v =>
                        v.ToString("0", System.Globalization.CultureInfo.CurrentCulture)
                        + " %";
                    break;
                }
                // Mode 2 draws both as lines; mode 3 draws sales as columns with stock as a line;
                // any other value, including 0, draws both as columns.
                case 2:   // liniowy
                    sprzedazSerie = Linia(sprzedaz, "Sprzedaż", Akcent);
                    zapasSerie = Linia(zapas, "Zapas (koniec miesiąca)", Akcent2);
                    break;
                case 3:   // zlozony
                    sprzedazSerie = new ColumnSeries<double>
                    {
                        Values = sprzedaz, Name = "Sprzedaż",
                        Fill = new SolidColorPaint(Akcent), MaxBarWidth = 40
                    };
                    zapasSerie = Linia(zapas, "Zapas (koniec miesiąca)", Akcent2);
                    break;
                default:   // slupkowy
                    sprzedazSerie = new ColumnSeries<double>
                    {
                        Values = sprzedaz, Name = "Sprzedaż",
                        Fill = new SolidColorPaint(Akcent), MaxBarWidth = 40
                    };
                    zapasSerie = new ColumnSeries<double>
                    {
                        Values = zapas, Name = "Zapas (koniec miesiąca)",
                        Fill = new SolidColorPaint(Akcent2), MaxBarWidth = 40
                    };
                    break;
            }

            // Labels turn 45 degrees once there are more than eight months.
            chart.XAxes = new[]
            {
                new Axis { Labels = etykiety, LabelsRotation = etykiety.Count > 8 ? 45 : 0,
                    TextSize = 11, LabelsPaint = new SolidColorPaint(Etykiety) }
            };
            // The axis starts at 0 unless a sales value is negative, in which case it starts at
            // the lowest sales value; in mode 1 it is always 0. DefaultIfEmpty keeps Min from
            // throwing when there are no months.
            chart.YAxes = new[]
            {
                new Axis { Labeler = etyk, MinLimit = Math.Min(0,
                    rodzaj == 1 ? 0 : sprzedaz.DefaultIfEmpty(0).Min()) }
            };
            chart.Series = new ISeries[] { sprzedazSerie, zapasSerie };
        }

        /// <summary>
        /// Lines are 2 px wide with no area fill, and each point has a size-6 white marker outlined
        /// in the series colour.
        /// </summary>
        private static LineSeries<double> Linia(List<double> wartosci,
            string nazwa, SKColor kolor)
        {
            return new LineSeries<double>
            {
                Values = wartosci, Name = nazwa,
                Stroke = new SolidColorPaint(kolor, 2), Fill = null,
                GeometrySize = 6,
                GeometryStroke = new SolidColorPaint(kolor, 2),
                GeometryFill = new SolidColorPaint(SKColors.White)
            };
        }

        /// <summary>
        /// The unit is chosen from the absolute value, so negatives scale like positives. With a
        /// period-decimal culture, 1 530 000 gives "1.5 mln", 2 400 gives "2.4 tys." and 999.5
        /// stays "999.5".
        /// </summary>
        public static string Kompakt(double v)
        {
            double a = Math.Abs(v);
            if (a >= 1000000)
                return (v / 1000000).ToString("0.#",
                    System.Globalization.CultureInfo.CurrentCulture) + " mln";
            if (a >= 1000)
                return (v / 1000).ToString("0.#",
                    System.Globalization.CultureInfo.CurrentCulture) + " tys.";
            return v.ToString("0.##",
                System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
