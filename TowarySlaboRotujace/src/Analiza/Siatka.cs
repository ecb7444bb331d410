using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TowarySlaboRotujace.Dane.Analiza;

namespace TowarySlaboRotujace.Analiza
{
    /// <summary>
    /// Pomocnicy budowania <see cref="DataGrid"/> (kolumny wg rejestru). Bez stanu,
    /// wywoływane z okna.
    /// </summary>
    public static class Siatka
    {
        /// <summary>
        /// Maps a column format to a binding StringFormat. Any unlisted value gives null, so the
        /// binding shows the value without a format string. Example: Procent for 12.34 gives "12.3
        /// %", using the current culture's decimal separator.
        /// </summary>
        public static string Format(EFormat f) => f switch
        {
            EFormat.Kwota => "{0:N2}",
            EFormat.Ilosc => "{0:#,##0.###}",
            EFormat.Procent => "{0:N1} %",
            EFormat.Liczba => "{0:N2}",
            EFormat.Dni => "{0:N0}",
            EFormat.Data => "{0:yyyy-MM-dd}",
            _ => null,
        };

        /// <summary>
        /// Buduje kolumny siatki z rejestru. Kolumna ukryta wg wspólnego
        /// <paramref name="ukryte"/>. Bindingi liczb formatowane wg CurrentCulture.
        /// </summary>
        public static void ZbudujKolumny(DataGrid grid, ICollection<string> ukryte, bool okresWPrzeszlosci, Style stylLiczba)
        {
            // Clearing first lets the window call this again (for example after the hidden-column
            // set changes) without duplicating columns.
            grid.Columns.Clear();
            // Kolumna wyboru wierszy (checkbox).
            grid.Columns.Add(KolumnaWyboru("Zaznaczony"));
            // The column order comes from KolumnyWidoczne, so this order is the one that method
            // documents.
            foreach (var k in KolumnyWidoczne(ukryte, okresWPrzeszlosci))
            {
                // Without ConverterCulture, a WPF binding formats with the element's language
                // (en-US by default), not with CurrentCulture.
                var bind = new Binding(k.Wlasciwosc)
                {
                    StringFormat = Format(k.Format),
                    ConverterCulture = CultureInfo.CurrentCulture,
                };
                // SortMemberPath is the key Sortuj reads; a column without it is never sorted.
                var kol = new DataGridTextColumn
                {
                    Header = k.Naglowek,
                    Binding = bind,
                    SortMemberPath = k.Wlasciwosc,
                    IsReadOnly = true,
                    MinWidth = 50,
                };
                if (k.Liczbowa) kol.ElementStyle = stylLiczba; // liczby do prawej
                if (k.Id == "nazwa") kol.Width = 260;
                if (!string.IsNullOrEmpty(k.Opis))
                {
                    // Objaśnienie przy NAJECHANIU na nagłówek. Czas pokazu 30 s, ⓘ jako
                    // wizualna wskazówka że nagłówek jest objaśniany po najechaniu.
                    var naglowek = new TextBlock
                    {
                        Text = k.Naglowek + " ⓘ",
                        ToolTip = k.Opis,
                    };
                    // The value is in milliseconds, so this is 30 s. WPF's default of 5 s is often
                    // too short to read a long description.
                    ToolTipService.SetShowDuration(naglowek, 30000);
                    kol.Header = naglowek;
                }
                grid.Columns.Add(kol);
            }
        }

        /// <summary>
        /// Kolumna-checkbox zaznaczenia wiersza. Edytowalna (pojedynczy klik przełącza,
        /// wartość trafia do źródła od razu). Nazwa automatyzacji checkboxa «Zaznacz».
        /// </summary>
        public static DataGridTemplateColumn KolumnaWyboru(string wlasciwosc)
        {
            var fabryka = new FrameworkElementFactory(typeof(CheckBox));
            // PropertyChanged makes a checkbox click write to the source at once, instead of
            // waiting for the cell or row to lose focus.
            fabryka.SetBinding(
                ToggleButton.IsCheckedProperty,
                new Binding(wlasciwosc) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            fabryka.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            fabryka.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fabryka.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, "Zaznacz");
            // The column has no SortMemberPath and CanUserSort is false, so Sortuj never receives
            // it.
            return new DataGridTemplateColumn
            {
                Header = "✓",
                CellTemplate = new DataTemplate { VisualTree = fabryka },
                Width = 34,
                CanUserSort = false,
                CanUserResize = false,
            };
        }

        /// <summary>
        /// Kolumny faktycznie widoczne — TA SAMA kolejność co w budowaniu siatki
        /// (z pominięciem ukrytych i zależnych od okresu).
        /// </summary>
        public static List<KolumnaListy> KolumnyWidoczne(ICollection<string> ukryte, bool okresWPrzeszlosci) =>
            KolumnyListy.Wszystkie
                .Where(k => !k.TylkoOkresWPrzeszlosci || okresWPrzeszlosci)
                .Where(k => ukryte == null ? k.DomyslnieWidoczna : !ukryte.Contains(k.Id))
                .ToList();

        /// <summary>
        /// Sortowanie siatki po kliknięciu nagłówka: własne sortowanie w
        /// <see cref="ICollectionView"/> zamiast sortowania DataGrida (handled = true).
        /// Strzałka kierunku ustawiana na klikniętej kolumnie, pozostałe kolumny wyczyszczone.
        /// </summary>
        public static void Sortuj(DataGrid grid, DataGridSortingEventArgs e, Action<string> loguj)
        {
            // This is set before the early returns, so the DataGrid's built-in sorting never runs,
            // even for a column that has no key.
            e.Handled = true;
            var kol = e.Column;
            string wlasciwosc = kol.SortMemberPath;
            if (string.IsNullOrEmpty(wlasciwosc)) return; // kolumna bez klucza — bez sortowania
            // Kolejny klik odwraca kierunek.
            var kierunek = kol.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            var widok = CollectionViewSource.GetDefaultView(grid.ItemsSource);
            if (widok == null) return;
            try
            {
                // DeferRefresh collapses the Clear and the Add into one refresh; otherwise the
                // view would re-sort twice.
                using (widok.DeferRefresh())
                {
                    widok.SortDescriptions.Clear();
                    widok.SortDescriptions.Add(new SortDescription(wlasciwosc, kierunek));
                }
                // Arrows are changed only after the sort succeeded; if it throws, the arrows keep
                // their previous state.
                foreach (var k in grid.Columns) k.SortDirection = null;
                kol.SortDirection = kierunek;
            }
            catch (Exception ex)
            {
                // bez sortowania, ale zaloguj przyczynę
                try { widok.SortDescriptions.Clear(); } catch { }
                // loguj may be null; then the failure is silently ignored.
                loguj?.Invoke("Sortowanie po kolumnie „" + wlasciwosc + "” nieudane: " + ex.Message);
            }
        }
    }
}
