/*
 * Shows one product's sales and stock chart for the analysis period, with summary figures. The
 * constructor fills the header, checks the radio button matching the chart type saved in the
 * active profile, and starts loading when the window is loaded. Loading runs on a background task
 * whose token is cancelled when the window closes. Picking another chart type saves it to the
 * profile and redraws.
 */
using System;
using System.Threading;
using System.Windows;
using TowarySlaboRotujace.Dane;
using TowarySlaboRotujace.Dane.Analiza;
using TowarySlaboRotujace.UI_UserSettings;
using static TowarySlaboRotujace.UI_UserSettings.UIManager;

namespace TowarySlaboRotujace.Analiza
{
    public partial class WykresTowaruWindow : Window
    {
        /// <summary>
        /// Read from the settings on every access, so a profile switch is picked up on the next
        /// draw.
        /// </summary>
        private Profil Aktywny => UIManager.Ustawienia.Aktywny;

        // Przy zamknięciu okna anulowanie wczytywania danych.
        private readonly CancellationTokenSource _anulowanie
            = new CancellationTokenSource();

        private HistoriaTowaru _historia;
        /// <summary>
        /// Set at the end of the constructor, so Checked events raised while the saved type is
        /// applied skip saving and redrawing.
        /// </summary>
        private bool _gotowe;

        public WykresTowaruWindow(DanePolaczenia dane, WierszAnalizy wiersz,
                                  ParametryAnalizy par)
        {
            InitializeComponent();
            Title = "Sprzedaż i zapas: " + wiersz.Symbol;
            textTowar.Text = "[" + wiersz.Symbol + "] " + wiersz.Nazwa
                + "   (" + par.DataOd.ToString("dd.MM.yyyy") + " - "
                + par.DataDo.ToString("dd.MM.yyyy") + ")";

            // Values 1 to 3 pick a specific radio button; any other value, including 0, falls back
            // to plain bars.
            switch (Aktywny.Analiza_TypWykresu)
            {
                case 1: radioSlupki100.IsChecked = true; break;
                case 2: radioLinie.IsChecked = true; break;
                case 3: radioSlupkiLinia.IsChecked = true; break;
                default: radioSlupki.IsChecked = true; break;
            }

            _gotowe = true;
            Closed += (s, e) => _anulowanie.Cancel();
            Loaded += async (s, e) => await WczytajAsync(dane, wiersz.TowarId, par);
        }

        private async System.Threading.Tasks.Task WczytajAsync(DanePolaczenia dane,
                                                               int towarId,
                                                               ParametryAnalizy par)
        {
            try
            {
                // Wczytywanie w tle, żeby nie blokować wątku UI.
                _historia = await System.Threading.Tasks.Task.Run(
                    () => HistoriaTowaru.Wczytaj(dane, towarId, par, _anulowanie.Token));

                // The continuation after the await resumes on the UI thread, so controls can be
                // updated here.
                textLadowanie.Visibility = Visibility.Collapsed;

                Rysuj();

                var kultura = System.Globalization.CultureInfo.CurrentCulture;
                // Formatted with two decimals in the user's culture, e.g. 1234.5 shows as
                // "1,234.50" in an English culture.
                textSredniZapas.Text = "Średni zapas: " + _historia.SredniZapas.ToString("N2", kultura);
                textSumaSprzedazy.Text = "Suma sprzedaży: " + _historia.SumaSprzedazy.ToString("N2", kultura);
                textRotacja.Text = "Wskaźnik rotacji: " + _historia.WskaznikRotacji.ToString("N2", kultura);
            }
            catch (OperationCanceledException)
            {
                // Okno zamknięte w trakcie wczytywania -- nie ma już czego
                // aktualizować.
            }
            catch (Exception ex)
            {
                // The log gets the full exception, while the window shows only the description
                // from OpiszBlad.
                MainWindow.Loguj("Wykres towaru " + towarId + ": " + ex, ERodzajInfo.Blad);
                textLadowanie.Text = "Nie udało się pobrać danych: "
                    + PolaczenieSubiekta.OpiszBlad(ex, dane);
            }
        }

        private void Rodzaj_Zmieniony(object sender, RoutedEventArgs e)
        {
            if (!_gotowe)
                return;
            var rb = sender as System.Windows.Controls.RadioButton;
            if (rb != null)
                Aktywny.Analiza_TypWykresu = int.Parse((string)rb.Tag, System.Globalization.CultureInfo.InvariantCulture);
            Rysuj();
        }

        private void Rysuj()
        {
            // Until loading succeeds the history is null, so redraw requests are ignored.
            if (_historia != null)
                Wykresy.HistoriaTowaru(chart, _historia, Aktywny.Analiza_TypWykresu);
        }
    }
}
