/*
 * Computes new minimum stock values for the selected analysis rows and writes them into the
 * product records through SferaService. The constructor wraps each row in a PozycjaZmianyStanow
 * that the grid displays. Settings from the text boxes and radio buttons are parsed into
 * UstawieniaZmianyStanow and ParametryAnalizy, and ZmianaStanow fills the new values and rates
 * each item's status. Saving re-reads current minimums from the database, re-rates, asks for
 * confirmation, starts Sfera, writes the items one at a time and reads the database again to
 * verify them. UstawZapis and _zapisTrwa lock the window while a save runs, and _anulowanie stops
 * the loop between items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TowarySlaboRotujace;
using TowarySlaboRotujace.Dane;
using TowarySlaboRotujace.Dane.Analiza;
using TowarySlaboRotujace.Serwis;
using TowarySlaboRotujace.Sfera;
using TowarySlaboRotujace.UI_UserSettings;

namespace TowarySlaboRotujace.Analiza
{
    public partial class StanyMinWindow : Window
    {
        /// <summary>
        /// Incremented once for each write that did not throw. It is never reset, so it adds up
        /// over repeated saves in the same window.
        /// </summary>
        public int ZapisanoZmian { get; private set; }
        /// <summary>
        /// Passed to the rating settings only when UstawieniaGlobalne.Demo is set; otherwise 0 is
        /// passed.
        /// </summary>
        private const int LimitDemo = 3;
        /// <summary>
        /// After this many failed writes in a row, the remaining items are marked Przerwano and not
        /// attempted. Any successful write resets the streak.
        /// </summary>
        private const int MaksBledowZRzedu = 5;

        /// <summary>
        /// One item per constructor row, in the same order. It is the grid's ItemsSource, so status
        /// and value changes appear after grid.Items.Refresh.
        /// </summary>
        private readonly List<PozycjaZmianyStanow> _pozycje;
        /// <summary>
        /// Supplies DataOd, DataDo and Dzis to every recalculation. Here MagazynId only chooses the
        /// wording of the info text.
        /// </summary>
        private readonly ParametryAnalizy _parametryListy;
        private readonly Profil _profil;
        /// <summary>
        /// Created anew at the start of each write loop. It is null before the first save, hence
        /// the null-conditional Cancel.
        /// </summary>
        private CancellationTokenSource _anulowanie;
        /// <summary>
        /// True between UstawZapis(true) and the finally block's UstawZapis(false). Window_Closing
        /// reads it.
        /// </summary>
        private bool _zapisTrwa;
        public StanyMinWindow(IList<WierszAnalizy> wiersze, ParametryAnalizy parametryListy,
            Profil profil)
        {
            InitializeComponent();
            _parametryListy = parametryListy;
            _profil = profil;
            _pozycje = wiersze.Select(w => new PozycjaZmianyStanow(w)).ToList();
            // Written in invariant culture, the same culture Calkowita parses with, so the profile
            // value reads back unchanged.
            textBufor.Text = profil.MinOpt_BuforDni.ToString(CultureInfo.InvariantCulture);
            textCzasDostawy.Text = profil.MinOpt_CzasDostawyDomyslnyDni.ToString(CultureInfo.InvariantCulture);
            checkZaokraglaj.IsChecked = profil.MinOpt_ZaokraglajWGore;

            var podmiot = MainWindow.PodmiotAktywny;
            textInfo.Text = $"Zaznaczono {_pozycje.Count.ToString("N0", CultureInfo.CurrentCulture)} towarów"
                + (podmiot != null ? $" w podmiocie „{podmiot.NazwaDoTytulu}”" : "")
                + ". Program zapisze w kartotece towaru (pole „Stan minimalny”) wartość z kolumny „Nowy min.”, " +
                "w jednostce z kolumny „J.m.”, tak jak przy ręcznej edycji kartoteki w Subiekcie. " +
                "Wyliczenie ze sprzedaży korzysta z okresu i magazynu listy: "
                + parametryListy.DataOd.ToString("dd.MM.yyyy") + " - " + parametryListy.DataDo.ToString("dd.MM.yyyy")
                + (parametryListy.MagazynId != null ? ", wybrany magazyn" : ", wszystkie magazyny") + ".";
            grid.ItemsSource = _pozycje;
            // The initial calculation shows no message box. If the profile values fail validation,
            // the grid keeps its values as wrapped.
            Przelicz(false);
        }

        // ---------------- Ustalanie wartości ----------------

        private void Metoda_Zmieniona(object sender, RoutedEventArgs e)
        {
            // Skips recalculation for events raised before the window is loaded, such as radio
            // buttons changing during InitializeComponent.
            if (IsLoaded) Przelicz(false);
        }

        /// <summary>
        /// The explicit button is the only caller that shows validation messages.
        /// </summary>
        private void buttonPrzelicz_Click(object sender, RoutedEventArgs e) => Przelicz(true);

        /// <summary>
        /// Sprawdza ustawienia i liczy kolumnę "Nowy min." oraz Ocenę. Zwraca
        /// false, gdy ustawienia są nieprawidłowe (komunikat z opisem, co
        /// poprawić, pokazywany jest tylko przy "pokazBledy").
        /// </summary>
        private bool Przelicz(bool pokazBledy)
        {
            // Commits a cell still being edited, so values typed into the grid are on the items
            // before they are rated.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var blad = OdczytajUstawienia(out var u, out var par);
            if (blad != null)
            {
                if (pokazBledy)
                    MessageBox.Show(this, blad, "Nieprawidłowa wartość", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            ZmianaStanow.WyliczNowe(_pozycje, u, par);
            grid.Items.Refresh();
            PokazPodsumowanie();
            return true;
        }

        /// <summary>
        /// Po edycji komórki oceniamy zmiany od razu, bez ponownego
        /// wyliczania "Nowy min." (wartość mogła zostać wpisana ręcznie).
        /// </summary>
        private void grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Deferred at Background priority because CellEditEnding fires before the edited value
            // reaches the item. Running later lets OcenZmiany see the new value.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ZmianaStanow.OcenZmiany(_pozycje, UstawieniaOceny());
                PokazPodsumowanie();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns a fresh object on each call. Metoda and StalyMin stay at their defaults here and
        /// are filled in by OdczytajUstawienia.
        /// </summary>
        private static UstawieniaZmianyStanow UstawieniaOceny()
        {
            return new UstawieniaZmianyStanow
            {
                LimitDemo = UstawieniaGlobalne.Demo ? LimitDemo : 0
            };
        }

        /// <summary>
        /// Returns the first validation message, or null when all fields are valid. The out
        /// parameters are assigned even when a message is returned, but then they are only partly
        /// filled.
        /// </summary>
        private string OdczytajUstawienia(out UstawieniaZmianyStanow u, out ParametryAnalizy par)
        {
            u = UstawieniaOceny();
            par = new ParametryAnalizy
            {
                DataOd = _parametryListy.DataOd, DataDo = _parametryListy.DataDo,
                Dzis = _parametryListy.Dzis, ZaokraglajWGore = checkZaokraglaj.IsChecked == true
            };
            // The checks run in order: Stale, then Wyzeruj. Any other state, including no radio
            // checked, means ZeSprzedazy.
            u.Metoda = radioStale.IsChecked == true ? EMetodaStanow.Stale
                : radioWyzeruj.IsChecked == true ? EMetodaStanow.Wyzeruj : EMetodaStanow.ZeSprzedazy;

            // The text is trimmed before parsing, so " 14 " is accepted. "14.5" fails the integer
            // parse, and "0" fails the 1–365 delivery range.
            if (!Calkowita(textBufor.Text, 0, 365, out int bufor))
                return "Zapas bezpieczeństwa: liczba dni 0-365.";
            if (!Calkowita(textCzasDostawy.Text, 1, 365, out int dostawa))
                return "Czas dostawy: liczba dni 1-365.";
            par.BuforDni = bufor;
            par.CzasDostawyDomyslnyDni = dostawa;

            // The constant value is validated only for the Stale method. Bad text in textStalyMin
            // does not block the other methods.
            if (u.Metoda == EMetodaStanow.Stale)
            {
                if (!Dziesietna(textStalyMin.Text, out decimal sm))
                    return "Stan minimalny: liczba nieujemna (np. 10 albo 2,5).";
                u.StalyMin = sm;
            }
            return null;
        }

        /// <summary>
        /// Null text becomes empty and fails the parse. A leading sign is allowed, so "-1" parses
        /// but fails the range check.
        /// </summary>
        private static bool Calkowita(string tekst, int min, int max, out int wartosc)
            => int.TryParse((tekst ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out wartosc)
               && wartosc >= min && wartosc <= max;

        /// <summary>
        /// The current culture is tried first, and the invariant culture only when that parse
        /// fails. Text the current culture accepts is never read the invariant way. The result must
        /// also lie between 0 and ZmianaStanow.MaksWartosc.
        /// </summary>
        private static bool Dziesietna(string tekst, out decimal wartosc)
            => (decimal.TryParse((tekst ?? "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out wartosc)
                || decimal.TryParse((tekst ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out wartosc))
               && wartosc >= 0 && wartosc <= ZmianaStanow.MaksWartosc;

        private void PokazPodsumowanie()
        {
            // Only the four pre-save statuses are counted. Zapisano, Blad and Przerwano are
            // reported by SprawdzZapisAsync instead.
            int doZapisu = _pozycje.Count(p => p.Status == EStatusZmiany.Zmiana);
            int bezZmian = _pozycje.Count(p => p.Status == EStatusZmiany.BezZmian);
            int bledne = _pozycje.Count(p => p.Status == EStatusZmiany.BlednaWartosc);
            int demo = _pozycje.Count(p => p.Status == EStatusZmiany.PominietoDemo);
            textPodsumowanie.Text = "Do zapisu: " + doZapisu + " · bez zmian: " + bezZmian
                + (bledne > 0 ? " · błędne wartości: " + bledne : "")
                + (demo > 0 ? " · pominięte w wersji demo: " + demo : "");
        }

        // ---------------- Zapis do Subiekta ----------------

        private async void buttonZapisz_Click(object sender, RoutedEventArgs e)
        {
            // Commits a pending cell edit so the value being typed is included in the save.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Any exception from the save path is logged and shown. The finally block unlocks the
            // window on every path, including early returns.
            try
            {
                await ZapiszAsync();
            }
            catch (Exception ex)
            {
                MainWindow.Loguj("Zapis stanów minimalnych: " + ex, ERodzajInfo.Blad);
                MessageBox.Show(this, "Zapis przerwany przez błąd:\n\n" + ex.Message, "Błąd",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                UstawZapis(false);
            }
        }

        private async Task ZapiszAsync()
        {
            var dane = MainWindow.DanePolaczeniaAktywne;
            var okno = UstawieniaGlobalne.MainWindowRef;
            // Returns before UstawZapis(true). The caller's finally block then calls
            // UstawZapis(false), which leaves the controls in their unlocked state.
            if (dane == null || okno == null)
            {
                MessageBox.Show(this, "Program nie jest połączony z podmiotem.", "Brak połączenia",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            UstawZapis(true);
            pasekPostepu.IsIndeterminate = true;
            textPodsumowanie.Text = "Sprawdzanie licencji i obecnych wartości w Subiekcie...";

            // The licence refresh may change UstawieniaGlobalne.Demo, which UstawieniaOceny reads
            // when items are re-rated below.
            await SprawdzLicencjeAsync();

            // Wartości z bazy czytamy ZANIM cokolwiek zapiszemy: na podstawie
            // świeżego odczytu ustalamy ostatecznie, co jest "do zapisu".
            var stanyZBazy = await Task.Run(() => ZmianaStanow.OdczytajZBazy(
                dane, _pozycje.Select(p => p.TowarId), _profil.Analiza_LimitCzasuSek, CancellationToken.None));
            // Only ids present in the database result overwrite ObecnyMin. Missing ids keep their
            // earlier value.
            foreach (var p in _pozycje)
                if (stanyZBazy.TryGetValue(p.TowarId, out decimal? m)) p.ObecnyMin = m;
            // Re-rating against fresh database values turns items that already hold the target
            // into BezZmian, so a repeated save skips items written earlier.
            ZmianaStanow.OcenZmiany(_pozycje, UstawieniaOceny());
            grid.Items.Refresh();
            PokazPodsumowanie();

            var doZapisu = _pozycje.Where(p => p.Status == EStatusZmiany.Zmiana).ToList();
            if (doZapisu.Count == 0)
            {
                MessageBox.Show(this, "Nie ma czego zapisać: wszystkie zaznaczone towary mają już te wartości " +
                    "w Subiekcie (albo są pominięte).", "Bez zmian", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Declining leaves everything unwritten. The finally block in the caller unlocks the
            // window.
            if (!Potwierdz(doZapisu.Count)) return;

            textPodsumowanie.Text = "Uruchamianie Sfery Subiekta GT w tle...";
            // When Sfera cannot be started, nothing is written and the items keep status Zmiana.
            if (!await okno.ZapewnijSfereAsync(this, false)) return;

            await ZapiszPozycjeAsync(doZapisu);
            await SprawdzZapisAsync(dane, doZapisu);
        }

        /// <summary>
        /// Profile and subject values are read on the UI thread and captured for the background
        /// refresh. The lock keeps this refresh from running together with other code that locks
        /// BlokadaOdswiezania. Spaces are removed from the key before it is passed.
        /// </summary>
        private async Task SprawdzLicencjeAsync()
        {
            var nip = _profil.Licencja_NIP;
            var klucz = _profil.Licencja_Klucz;
            var nipPodmiotu = MainWindow.PodmiotAktywny?.NIP;
            await Task.Run(() =>
            {
                lock (UstawieniaGlobalne.BlokadaOdswiezania)
                {
                    UstawieniaGlobalne.OdswiezStanLicencji(nip, (klucz ?? "").Replace(" ", ""), nipPodmiotu,
                        2, false);
                }
            });
            if (UstawieniaGlobalne.Demo)
                MainWindow.Loguj("Zmiany stanów w trybie demo (limit " + LimitDemo + "): "
                    + UstawieniaGlobalne.OpisPowoduDemo(), ERodzajInfo.Ostrzezenie);
        }

        private bool Potwierdz(int liczba)
        {
            var podmiot = MainWindow.PodmiotAktywny;
            string komunikat = "Zmienić stan minimalny w " + liczba.ToString("N0", CultureInfo.CurrentCulture)
                + " kartotekach towarów" + (podmiot != null ? $" w podmiocie „{podmiot.NazwaDoTytulu}”" : "") + "?\n\n"
                + "Zmiany zapisuje Sfera na konto operatora z ekranu START. Poprzednie wartości trafią do logu " +
                "programu (O programie, Katalog logów, plik zmiany_stanow_<data>.txt).";
            return MessageBox.Show(this, komunikat, "Potwierdź zmiany w Subiekcie",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private async Task ZapiszPozycjeAsync(List<PozycjaZmianyStanow> doZapisu)
        {
            // A separate log of every attempted change, including the previous and new minimum,
            // written alongside the window's status updates.
            var log = new PlikLog(UstawieniaGlobalne.SciezkaLogow, "zmiany_stanow");
            var podmiot = MainWindow.PodmiotAktywny;
            string sfera = SferaService.Info != null ? SferaService.Info.Operator : "";
            log.Loguj("Start: " + doZapisu.Count + " towarów, " + (podmiot != null ? podmiot.Baza : "") + " / " + sfera,
                ERodzajInfo.Naglowek);

            _anulowanie = new CancellationTokenSource();
            pasekPostepu.IsIndeterminate = false;
            pasekPostepu.Maximum = doZapisu.Count;
            int bledyZRzedu = 0;
            int nr = 0;
            // Writes run one at a time and each is awaited, so Przerwij takes effect only between
            // items. Skipped items do not advance nr, so the progress bar stops at the last
            // attempted item.
            foreach (var p in doZapisu)
            {
                if (_anulowanie.IsCancellationRequested || bledyZRzedu >= MaksBledowZRzedu)
                {
                    p.UstawStatus(EStatusZmiany.Przerwano, "Nie zapisano (przerwano)");
                    continue;
                }
                textPodsumowanie.Text = "Zapis " + (++nr) + " z " + doZapisu.Count + ": " + p.Symbol;
                string opis = p.Symbol + " (id " + p.TowarId + "): min " + Liczba(p.ObecnyMin)
                    + " → " + Liczba(p.NowyMin) + " [" + p.Jm + "]";
                try
                {
                    await SferaService.UstawStanMinKartotekiAsync(p.TowarId, (double)p.NowyMin);
                    p.UstawStatus(EStatusZmiany.Zapisano, "Zapisano");
                    ZapisanoZmian++;
                    bledyZRzedu = 0;
                    log.Loguj(opis + ": zapisano", ERodzajInfo.Sukces);
                }
                catch (Exception ex)
                {
                    bledyZRzedu++;
                    p.UstawStatus(EStatusZmiany.Blad, "Błąd: " + ex.Message);
                    // A full ToString of the inner exception is appended, because Message alone
                    // may not show the underlying cause.
                    log.Loguj(opis + ": BŁĄD " + ex.Message + (ex.InnerException != null ? " | " + ex.InnerException : ""), ERodzajInfo.Blad);
                }
                pasekPostepu.Value = nr;
            }
            // Shown only when the error streak stops the loop. A user cancel gets no message here.
            if (bledyZRzedu >= MaksBledowZRzedu)
                MessageBox.Show(this, "Zapis przerwany po " + MaksBledowZRzedu + " błędach z rzędu. Prawdopodobnie Sfera " +
                    "straciła połączenie z Subiektem albo bazą. Sprawdź komunikat w kolumnie „Status”, uruchom Sferę " +
                    "ponownie na ekranie START i powtórz zapis (zapisane już towary zostaną pominięte).",
                    "Zapis przerwany", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Verifies only items marked Zapisano by re-reading their minimums. An id missing from the
        /// result sets ObecnyMin to null before CzyZmiana compares it.
        /// </summary>
        private async Task SprawdzZapisAsync(DanePolaczenia dane, List<PozycjaZmianyStanow> doZapisu)
        {
            var zapisane = doZapisu.Where(p => p.Status == EStatusZmiany.Zapisano).ToList();
            int zgodne = 0;
            if (zapisane.Count > 0)
            {
                textPodsumowanie.Text = "Sprawdzanie zapisanych wartości w bazie...";
                var doPorownania = await Task.Run(() => ZmianaStanow.OdczytajZBazy(
                    dane, zapisane.Select(p => p.TowarId), _profil.Analiza_LimitCzasuSek, CancellationToken.None));
                foreach (var p in zapisane)
                {
                    p.ObecnyMin = doPorownania.TryGetValue(p.TowarId, out var m) ? m : null;
                    // CzyZmiana returns false when the database value matches NowyMin, which
                    // confirms the write.
                    if (!ZmianaStanow.CzyZmiana(p))
                    {
                        p.UstawStatus(EStatusZmiany.Zapisano, "Zapisano, sprawdzone w bazie");
                        zgodne++;
                    }
                    else
                        p.UstawStatus(EStatusZmiany.Blad,
                            "Zapisano, ale w bazie jest inna wartość: min " + Liczba(p.ObecnyMin));
                }
            }
            grid.Items.Refresh();
            // Blad covers both failed writes and writes whose database value differs after
            // verification.
            int bledy = doZapisu.Count(p => p.Status == EStatusZmiany.Blad);
            int nieZapisane = doZapisu.Count(p => p.Status == EStatusZmiany.Przerwano);
            textPodsumowanie.Text = "Zapisano i sprawdzono: " + zgodne + " z " + doZapisu.Count
                + (bledy > 0 ? " · błędy: " + bledy : "")
                + (nieZapisane > 0 ? " · nie zapisano: " + nieZapisane : "");
            MainWindow.Loguj("Zmiany stanów minimalnych: " + textPodsumowanie.Text,
                bledy > 0 ? ERodzajInfo.Ostrzezenie : ERodzajInfo.Sukces);
            MessageBox.Show(this, textPodsumowanie.Text + (bledy > 0
                ? "\n\nTowary z błędem mają opis w kolumnie „Status”." : ""),
                "Zapis zakończony", MessageBoxButton.OK, bledy > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Null prints as "brak". Up to four decimals are kept, and trailing zeros are dropped:
        /// 12.50 prints as 12.5 and 10.0 as 10, with the current culture's separator.
        /// </summary>
        private static string Liczba(decimal? v)
        {
            if (v == null) return "brak";
            return v.Value.ToString("0.####", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Locks or unlocks the settings, grid edits, save and close while a save runs, and shows
        /// Przerwij and the progress bar only during it.
        /// </summary>
        private void UstawZapis(bool trwa)
        {
            _zapisTrwa = trwa;
            groupSposob.IsEnabled = !trwa;
            grid.IsReadOnly = trwa;
            buttonZapisz.IsEnabled = !trwa;
            buttonZamknij.IsEnabled = !trwa;
            buttonPrzerwij.Visibility = trwa ? Visibility.Visible : Visibility.Collapsed;
            pasekPostepu.Visibility = trwa ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Only requests cancellation. The write in progress finishes, and the remaining items are
        /// marked Przerwano.
        /// </summary>
        private void buttonPrzerwij_Click(object sender, RoutedEventArgs e)
        {
            _anulowanie?.Cancel();
            textPodsumowanie.Text = "Przerywanie po bieżącym towarze...";
        }

        private void buttonZamknij_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Closing is refused while a save runs, so the write loop cannot lose its window mid-item.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_zapisTrwa) return;
            e.Cancel = true;
            MessageBox.Show(this, "Trwa zapis zmian w Subiekcie. Kliknij „Przerwij” i poczekaj na zapis bieżącego towaru.",
                "Zapis w toku", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
