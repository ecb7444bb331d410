/*
 * Drives the analysis tab that computes a list of slow-moving stock items for the active
 * connection and shows it as a filtered grid, summary tiles and two charts. Period, warehouse,
 * group and checkbox choices are loaded from and saved to the active profile. WyliczAsync reads
 * the rows on a background task and then hands them to PokazWynik, which builds the filtered view,
 * the tiles and the charts. Two generation counters let results from a stale run or an earlier
 * profile be dropped. Rows marked by the user feed the minimum-stock dialog, the clipboard copy
 * uses the grid selection, and the export writes the filtered view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using Microsoft.Win32;
using TowarySlaboRotujace.Dane;
using TowarySlaboRotujace.Dane.Analiza;
using TowarySlaboRotujace.Dane.Eksport;
using TowarySlaboRotujace.Klasy;
using TowarySlaboRotujace.UI_UserSettings;

namespace TowarySlaboRotujace.Analiza
{
    /// <summary>
    /// Zakładka analizy: wybór okresu, liczenie listy, tabelka + wykresy,
    /// zaznaczanie wierszy i otwieranie okna stanów minimalnych.
    /// </summary>
    public partial class AnalizaView : UserControl
    {
        /// <summary>Ile pierwszych pozycji listy pokazujemy w wersji demo (reszta ma zamaskowaną nazwę).</summary>
        private const int WierszyDemo = 3;

        /// <summary>
        /// Rows of the last finished run. They stay null until a run completes and are reset when
        /// the profile or subject changes; counters, marking and the minimum-stock dialog all read
        /// them.
        /// </summary>
        private List<WierszAnalizy> _wiersze;
        /// <summary>
        /// View over a sorted copy of _wiersze, with Filtr applied. Enumerating it yields only the
        /// rows that pass the text and class filters.
        /// </summary>
        private ListCollectionView _widok;
        /// <summary>
        /// Parameters of the last finished run. UstawieniaProfiluZmienione recomputes with them,
        /// and the per-item chart, the export and the column layout (past-period flag) depend on
        /// them.
        /// </summary>
        private ParametryAnalizy _parametry;
        /// <summary>
        /// Cancellation source of the current run. It is replaced for each run and cancelled by a
        /// new run, a profile change, the stop button or closing.
        /// </summary>
        private CancellationTokenSource _anulowanie;
        private int _pokolenieLiczenia;   // numer bieżącego liczenia — wynik starszego liczenia nie nadpisuje nowszego
        private int _pokolenieSlownikow;  // to samo dla wczytywania magazynów i grup; inaczej zmiana profilu w trakcie wczytania mogłaby wstawić do okna analizy słowniki z poprzedniego podmiotu
        private bool _demoListy;     // czy lista powstała w trybie demo
        private DanePolaczenia _daneListy;  // połączenie, z którego liczona jest lista — jej TowarId dotyczą tej bazy
        /// <summary>
        /// True while controls are filled in code. comboOkres_SelectionChanged returns early while
        /// it is set, so programmatic changes do not apply a period preset.
        /// </summary>
        private bool _wczytywanieFiltrow;
        /// <summary>
        /// Classes allowed by the class combo; null means every class passes.
        /// </summary>
        private HashSet<EKlasaRotacji> _filtrKlas;
        /// <summary>
        /// Trimmed search text. An empty string lets every row pass the text part of Filtr.
        /// </summary>
        private string _filtrTekstu = "";
        /// <summary>
        /// Width of the chart column remembered while the panel is hidden; it starts at 400 pixels.
        /// </summary>
        private GridLength _szerokoscWykresow = new GridLength(400);

        /// <summary>Aktywny <see cref="Profil">profil</see> użytkownika — wygoda zamiast repetywnego <c>UIManager.Ustawienia.Aktywny</c> w całym pliku.</summary>
        private Profil Aktywny => UIManager.Ustawienia.Aktywny;

        #region Inicjalizacja i obsługa połączenia

        public AnalizaView()
        {
            InitializeComponent();

            // Setting the indexes raises the combos' SelectionChanged handlers; for comboKlasa
            // this sets _filtrKlas from the first item's tag.
            comboOkres.SelectedIndex = 0;
            comboKlasa.SelectedIndex = 0;

            // Built before any run, so _parametry is null and the past-period columns are treated
            // as absent.
            ZbudujKolumny();
            ZbudujMenuKolumn();

            // Loaded can fire again whenever the tab returns to the visual tree. The empty
            // end-date check loads the profile only the first time, so later loads do not
            // overwrite dates the user has edited.
            Loaded += (s, e) => { if (!dataDo.SelectedDate.HasValue) PrzeladujZProfilu(); };
        }

        /// <summary>Włącza/wyłącza przyciski w zależności od stanu połączenia z MainWindow.</summary>
        public void OdswiezPolaczenie()
        {
            // Server and database names are compared case-insensitively. A list from a different
            // pair is discarded, because its TowarId values refer to that other database.
            var maPolaczenie = MainWindow.DanePolaczeniaAktywne != null;
            // Lista innego serwera lub podmiotu nie zostaje pod nowym połączeniem: stany minimalne zapisałyby się w obcych kartotekach.
            if (maPolaczenie && _daneListy != null
                && (!string.Equals(_daneListy.Serwer, MainWindow.DanePolaczeniaAktywne.Serwer, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(_daneListy.Baza, MainWindow.DanePolaczeniaAktywne.Baza, StringComparison.OrdinalIgnoreCase)))
            {
                WyczyscPoZmianieProfilu();
                textStatus.Text = "Zmieniono podmiot. Kliknij „Wylicz”, żeby policzyć listę dla niego.";
            }
            // Without a connection the banner is shown and computing is disabled; with one, the
            // warehouse and group lists are reloaded.
            borderBrakPolaczenia.Visibility = maPolaczenie ? Visibility.Collapsed : Visibility.Visible;
            buttonWylicz.IsEnabled = maPolaczenie;
            // Fire-and-forget: WczytajSlownikiAsync catches its own exceptions and reports them in
            // the status line.
            if (maPolaczenie) _ = WczytajSlownikiAsync(MainWindow.DanePolaczeniaAktywne);
        }

        /// <summary>
        /// Compares the licence mode the current list was computed in (_demoListy) with the current
        /// one. A change triggers a full recount, so demo masking is added or removed.
        /// </summary>
        public void LicencjaZmieniona()
        {
            // Lista policzona w innym trybie licencji niż obecny — policz ją od nowa.
            if (_wiersze == null || _demoListy == UstawieniaGlobalne.Demo) return;
            if (MainWindow.DanePolaczeniaAktywne != null) _ = WyliczAsync();
        }

        /// <summary>Wołane przez MainWindow po Zapisz/Wczytaj parametry: odbuduj interfejs z nowego profilu.</summary>
        public void UstawieniaProfiluZmienione()
        {
            // Without a finished list there is nothing to recompute; the new settings apply on the
            // next run.
            if (_wiersze == null || _parametry == null) return;

            // Zmiana progów/bufora/limitu czasu — przelicz listę bez ponownego czytania danych.
            UzupelnijZProfilu(_parametry);
            // Recomputes in place on the UI thread from the rows already read, after copying
            // thresholds, buffer and timeout from the profile. No database access takes place.
            SilnikAnalizy.Wylicz(_wiersze, _parametry);
                // Null time makes the status line omit the duration.
                PokazWynik(null);
        }

        /// <summary>Wczytuje z profilu zapamiętany okres i opcje filtrów (nadpisują domyślny „ostatnie 365 dni”).</summary>
        public void PrzeladujZProfilu()
        {
            // Suppresses comboOkres_SelectionChanged while dates and checkboxes are set from the
            // profile; the finally block clears the flag even if a setter throws.
            _wczytywanieFiltrow = true;
            try
            {
                var profil = Aktywny;

                dataDo.SelectedDate = DateTime.Today;
                // Example: Analiza_OkresDni = 365 gives a start date 364 days before today, so the
                // range counts 365 days including both ends.
                dataOd.SelectedDate = DateTime.Today.AddDays(-(profil.Analiza_OkresDni - 1));

                checkTylkoZeStanem.IsChecked = profil.Analiza_TylkoZeStanem;
                checkWszystkieRodzaje.IsChecked = profil.Analiza_WszystkieRodzaje;
                checkRw.IsChecked = profil.Analiza_RotacjaZRw;

                // Column layout and the column menu depend on the profile's hidden-column list, so
                // both are rebuilt for the new profile.
                ZbudujKolumny();
                ZbudujMenuKolumn();
            }
            finally { _wczytywanieFiltrow = false; }
        }

        /// <summary>Zapamiętuje w profilu zakres dat, magazyn, grupę i opcje filtrów z ekranu.</summary>
        public void ZapiszDoProfilu()
        {
            // The end date is empty only before the first PrzeladujZProfilu. Saving then would
            // write blank values over the stored profile.
            if (!dataDo.SelectedDate.HasValue) return;  // zakładka jeszcze nie wczytana z profilu — nie nadpisuj go pustymi polami

            var profil = Aktywny;

            // Inverse of the formula in PrzeladujZProfilu. Example: start 1 Jan and end 31 Jan
            // give 30 days + 1 = 31. A reversed range leaves the stored length unchanged.
            if (dataOd.SelectedDate.HasValue && dataDo.SelectedDate.HasValue
                && dataDo.SelectedDate >= dataOd.SelectedDate)
                profil.Analiza_OkresDni = (int)(dataDo.SelectedDate.Value - dataOd.SelectedDate.Value).TotalDays + 1;
            // A null Id ("all") is stored as -1. WczytajSlownikiAsync matches with the same (Id ??
            // -1) mapping, so the choice round-trips.
            if (comboMagazyn.SelectedItem is PozycjaSlownika m) profil.Analiza_MagazynId = m.Id ?? -1;
            if (comboGrupa.SelectedItem is PozycjaSlownika g) profil.Analiza_GrupaId = g.Id ?? -1;

            profil.Analiza_TylkoZeStanem = checkTylkoZeStanem.IsChecked == true;
            profil.Analiza_WszystkieRodzaje = checkWszystkieRodzaje.IsChecked == true;
            profil.Analiza_RotacjaZRw = checkRw.IsChecked == true;
        }

        /// <summary>
        /// Wołane przez MainWindow przy wczytaniu/usunięciu profilu (i przy połączeniu z innym podmiotem): anuluj trwające liczenie i słowniki,
        /// wyczyść wynik, pokaż placeholder. Pokolenia (<see cref="_pokolenieLiczenia"/>, <see cref="_pokolenieSlownikow"/>)
        /// gwarantują, że dokończone zadanie z poprzedniego profilu nie nadpisze nowego stanu.
        /// </summary>
        public void WyczyscPoZmianieProfilu()
        {
            // Incrementing both generations makes a run or a dictionary load that is still in
            // flight discard its result when it finishes.
            _anulowanie?.Cancel();
            _pokolenieLiczenia++;
            _pokolenieSlownikow++;

            _wiersze = null;
            _daneListy = null;
            _widok = null;
            // Detaching the grid and the combo sources frees nothing else. The rows themselves
            // stay subscribed to Wiersz_PropertyChanged until the objects are released.
            grid.ItemsSource = null;

            // Listy magazynów i grup należą do poprzedniego podmiotu; po połączeniu wczyta je na nowo WczytajSlownikiAsync.
            comboMagazyn.ItemsSource = null;
            comboGrupa.ItemsSource = null;

            // Empty series arrays clear both charts.
            chartStruktura.Series = new ISeries[0];
            chartWiek.Series = new ISeries[0];
            // Null resets every tile to a dash.
            PokazKafle(null);
            UstawLiczenie(false, "");  // przerwane liczenie nie zostawia zablokowanych filtrów i przycisków
            textStatus.Text = "Zmieniono profil. Połącz się z podmiotem i kliknij „Wylicz”.";
        }

        /// <summary>Przerywa trwające liczenie; zakładka nie blokuje zamknięcia aplikacji.</summary>
        public bool MoznaZamknac()
        {
            // Cancels any running count and always allows closing.
            _anulowanie?.Cancel();
            return true;
        }

        #endregion

        #region Wczytywanie słowników magazynów i grup

        /// <summary>
        /// Wczytuje magazyny i grupy z Subiekta i wybiera te zapamiętane w profilu (albo pierwsze z listy).
        /// </summary>
        private async Task WczytajSlownikiAsync(DanePolaczenia dane)
        {
            // Claims a new generation. Any later call or profile change bumps it, and this load
            // then drops its result or error.
            var moje = ++_pokolenieSlownikow;
            try
            {
                // The limit is read on the UI thread before the background calls. Warehouses and
                // groups are then fetched one after the other, not in parallel.
                var limit = Aktywny.Analiza_LimitCzasuSek;
                var magazyny = await Task.Run(() => SlownikiPodmiotu.Magazyny(dane, limit));
                var grupy = await Task.Run(() => SlownikiPodmiotu.Grupy(dane, limit));

                // Without this check a profile switch during the load could fill the combos with
                // another subject's lists.
                if (moje != _pokolenieSlownikow) return;  // zmieniono profil w trakcie wczytania

                // The flag guards the combo assignments below from triggering period handling.
                _wczytywanieFiltrow = true;
                try
                {
                    comboMagazyn.ItemsSource = magazyny;
                    // Prefers the entry whose Id (null mapped to -1) equals the stored id and
                    // falls back to the first entry of the list.
                    comboMagazyn.SelectedItem = magazyny.FirstOrDefault(m => (m.Id ?? -1) == Aktywny.Analiza_MagazynId)
                                                ?? magazyny[0];
                    comboGrupa.ItemsSource = grupy;
                    comboGrupa.SelectedItem = grupy.FirstOrDefault(g => (g.Id ?? -1) == Aktywny.Analiza_GrupaId)
                                              ?? grupy[0];
                }
                finally { _wczytywanieFiltrow = false; }
            }
            catch (Exception ex)
            {
                // Errors from a superseded load are ignored, so they do not overwrite the status
                // of the newer state.
                if (moje != _pokolenieSlownikow) return;

                // The full exception goes to the log, and a readable description built with the
                // connection data goes to the status line.
                MainWindow.Loguj("Słowniki filtrów (magazyny, grupy): " + ex, ERodzajInfo.Blad);
                textStatus.Text = "Nie udało się wczytać listy magazynów i grup: "
                                  + PolaczenieSubiekta.OpiszBlad(ex, dane);
            }
        }

        #endregion

        #region Filtry i liczenie

        private void comboOkres_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection or a programmatic fill exits here.
            if (!(comboOkres.SelectedItem is ComboBoxItem item) || _wczytywanieFiltrow) return;

            // The item Tag holds a day count in invariant culture: 0 keeps the dates as they are,
            // a negative value means "from 1 January of this year", a positive N means the last N
            // days including today (30 → today minus 29).
            var dni = int.Parse((string)item.Tag, CultureInfo.InvariantCulture);
            if (dni == 0) return;  // „Własny” — bez zmian, użytkownik ustawia daty sam

            dataDo.SelectedDate = DateTime.Today;
            dataOd.SelectedDate = dni > 0
                ? DateTime.Today.AddDays(-(dni - 1))
                : new DateTime(DateTime.Today.Year, 1, 1);
            // Resetting to the first item raises this handler again, so the combo acts as a
            // one-shot preset picker rather than showing the chosen preset.
            comboOkres.SelectedIndex = 0;
        }

        private void buttonWylicz_Click(object sender, RoutedEventArgs e) => _ = WyliczAsync();

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F5 is marked handled even when computing is disabled, so it does not reach other
            // handlers.
            if (e.Key != Key.F5) return;
            e.Handled = true;
            if (buttonWylicz.IsEnabled) _ = WyliczAsync();
        }

        private void buttonPrzerwij_Click(object sender, RoutedEventArgs e)
        {
            _anulowanie?.Cancel();
            // Only requests cancellation; the overlay stays until WyliczAsync's finally block runs
            // for the current generation.
            textLiczenie.Text = "Przerywanie...";
        }

        /// <summary>Parametry analizy na podstawie stanu kontrolek (magazyn, grupa = null oznacza „wszystko").</summary>
        private ParametryAnalizy ParametryZEkranu()
        {
            var magazyn = comboMagazyn.SelectedItem as PozycjaSlownika;
            var grupa = comboGrupa.SelectedItem as PozycjaSlownika;

            // Empty date pickers fall back to a 365-day window ending today. A null warehouse or
            // group Id means no restriction.
            var par = new ParametryAnalizy
            {
                DataOd = (dataOd.SelectedDate ?? DateTime.Today.AddDays(-364)).Date,
                DataDo = (dataDo.SelectedDate ?? DateTime.Today).Date,
                Dzis = DateTime.Today,
                MagazynId = magazyn?.Id,
                GrupaId = grupa?.Id,
                TylkoZeStanem = checkTylkoZeStanem.IsChecked == true,
                WszystkieRodzaje = checkWszystkieRodzaje.IsChecked == true,
                RotacjaZRw = checkRw.IsChecked == true
            };
            // Threshold and minimum-stock settings always come from the profile, not from the
            // screen.
            UzupelnijZProfilu(par);
            return par;
        }

        /// <summary>
        /// Kept separate so UstawieniaProfiluZmienione can refresh the profile-driven values of
        /// stored parameters without reading the controls.
        /// </summary>
        private void UzupelnijZProfilu(ParametryAnalizy par)
        {
            var profil = Aktywny;
            par.ProgWolnyDni = profil.Analiza_ProgWolnyDni;
            par.ProgBardzoWolnyDni = profil.Analiza_ProgBardzoWolnyDni;
            par.LimitCzasuSek = profil.Analiza_LimitCzasuSek;
            par.BuforDni = profil.MinOpt_BuforDni;
            par.CzasDostawyDomyslnyDni = profil.MinOpt_CzasDostawyDomyslnyDni;
            par.ZaokraglajWGore = profil.MinOpt_ZaokraglajWGore;
        }

        /// <summary>
        /// Liczy listę w wątku w tle, pokazuje postęp i wypełnia tabelę.
        /// </summary>
        private async Task WyliczAsync()
        {
            var dane = MainWindow.DanePolaczeniaAktywne;
            // The connection vanished, so the button and banner states are refreshed instead of
            // computing.
            if (dane == null) { OdswiezPolaczenie(); return; }

            var par = ParametryZEkranu();
            // Sprawdz rejects invalid parameters with ArgumentException; the message is shown as a
            // warning and nothing starts.
            try { par.Sprawdz(); }
            catch (ArgumentException ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Okres analizy", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Saved before computing, so the chosen period reaches the profile even if the run
            // fails or is cancelled.
            ZapiszDoProfilu();

            _anulowanie?.Cancel();
            // A previous run is cancelled before the new source replaces it; the local copy keeps
            // this run tied to its own token.
            var anulowanie = _anulowanie = new CancellationTokenSource();
            var moje = ++_pokolenieLiczenia;
            // Set at the start, so a connection change during the run is detected by
            // OdswiezPolaczenie and the list is discarded.
            _daneListy = dane;
            // Captured once, so the list records the licence mode it was computed in, even if the
            // licence changes mid-run.
            var wDemo = UstawieniaGlobalne.Demo;
            UstawLiczenie(true, "Trwa liczenie...");

            // Progress<T> created on the UI thread posts its callbacks there. The generation check
            // stops a stale run from overwriting the text of a newer one.
            var postep = new Progress<string>(t => { if (moje == _pokolenieLiczenia) textLiczenie.Text = t; });
            var czas = Stopwatch.StartNew();

            // OGRANICZENIE DEMO: liczone są wszystkie pozycje, ale poza pierwszymi WierszyDemo symbol i nazwa
            // są zamaskowane, a wykres towaru jest dla nich niedostępny.
            try
            {
                // If the token is already cancelled before the task starts, the await throws
                // OperationCanceledException, which the catch below handles.
                var wiersze = await Task.Run(() => SilnikAnalizy.Wczytaj(dane, par, postep, anulowanie.Token), anulowanie.Token);
                // After the await, only the newest generation may publish rows, parameters or
                // status.
                if (moje != _pokolenieLiczenia) return; // wynik nieaktualny — w międzyczasie ruszyło nowsze liczenie albo zmieniono profil

                _wiersze = wiersze;
                _parametry = par;
                _demoListy = wDemo;
                // Masking runs before PokazWynik, so the grid, copy and export only ever see the
                // masked values.
                ZastosujDemo(wiersze, wDemo);
                PokazWynik(czas.Elapsed);
                // The duration is formatted with invariant culture so the log always uses a dot,
                // e.g. "12.3 s".
                MainWindow.Loguj($"Lista policzona: {wiersze.Count} pozycji, {OpisParametrow(par)}, {czas.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s", ERodzajInfo.Sukces);
            }
            catch (OperationCanceledException) { if (moje == _pokolenieLiczenia) textStatus.Text = "Liczenie przerwane."; }
            catch (Exception ex) { if (moje == _pokolenieLiczenia) PokazBladLiczenia(ex, dane); }
            finally { if (moje == _pokolenieLiczenia) UstawLiczenie(false, ""); }
        }

        private void PokazBladLiczenia(Exception ex, DanePolaczenia dane)
        {
            MainWindow.Loguj("Liczenie listy nieudane: " + ex, ERodzajInfo.Blad);

            // Validation messages are shown as written; other exceptions are described with the
            // connection data.
            var tresc = ex is ArgumentException ? ex.Message : PolaczenieSubiekta.OpiszBlad(ex, dane);
            textStatus.Text = "Nie udało się policzyć listy.";
            MessageBox.Show(Window.GetWindow(this), tresc, "Błąd liczenia listy", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void UstawLiczenie(bool liczy, string tekst)
        {
            nakladkaLiczenia.Visibility = liczy ? Visibility.Visible : Visibility.Collapsed;
            textLiczenie.Text = tekst;
            // While computing, filters and every action that reads the list are disabled; the
            // overlay carries the stop button and progress text.
            panelFiltrow.IsEnabled = !liczy;
            buttonStanyMin.IsEnabled = !liczy;
            buttonEksport.IsEnabled = !liczy;
            buttonWykresTowaru.IsEnabled = !liczy;
        }

        /// <summary>
        /// Maskuje symbol i nazwę wierszy po pierwszych <see cref="WierszyDemo"/> w kolejności domyślnej;
        /// wiersze zostają na liście i w podsumowaniach.
        /// </summary>
        private static void ZastosujDemo(List<WierszAnalizy> wiersze, bool demo)
        {
            // Rows are ranked in the default order. The counter keeps positions 0, 1 and 2 intact,
            // and from the fourth row on the symbol and name are replaced and Demo is set.
            if (!demo) return;
            var i = 0;
            foreach (var w in KolejnoscDomyslna(wiersze))
                if (i++ >= WierszyDemo)
                {
                    w.Symbol = "demo";
                    w.Nazwa = "demo";
                    w.Demo = true;
                }
        }

        /// <summary>Najgorsze u góry (klasa rosnąco), potem wartość zapasu malejąco.</summary>
        private static IEnumerable<WierszAnalizy> KolejnoscDomyslna(IEnumerable<WierszAnalizy> wiersze) =>
            wiersze.OrderBy(w => w.Klasa).ThenByDescending(w => w.WartoscAnalizy).ThenBy(w => w.TowarId);

        /// <summary>
        /// Used for the log: ids of the warehouse and group, and an "z RW" note when that option
        /// was on.
        /// </summary>
        private static string OpisParametrow(ParametryAnalizy par) =>
            $"okres {par.DataOd:dd.MM.yyyy} - {par.DataDo:dd.MM.yyyy} ({par.DniOkresu} dni)" +
            (par.MagazynId.HasValue ? $", magazyn {par.MagazynId}" : ", wszystkie magazyny") +
            (par.GrupaId.HasValue ? $", grupa {par.GrupaId}" : "") +
            (par.RotacjaZRw ? ", z RW" : "");

        #endregion

        #region Wynik: tabelka, wykresy, kafelki

        private void PokazWynik(TimeSpan? czas)
        {
            // Unsubscribing first prevents duplicate handlers when PokazWynik runs again on the
            // same rows, as it does after UstawieniaProfiluZmienione.
            foreach (var w in _wiersze)
            {
                w.PropertyChanged -= Wiersz_PropertyChanged;
                w.PropertyChanged += Wiersz_PropertyChanged;
            }

            // Rebuilt because the column set depends on _parametry.OkresWPrzeszlosci of the list
            // just shown.
            ZbudujKolumny();

            // The view wraps a new list in default order (class ascending, value descending,
            // TowarId as tie-break), so the grid order does not change _wiersze.
            _widok = new ListCollectionView(KolejnoscDomyslna(_wiersze).ToList())
            {
                Filter = Filtr
            };
            grid.ItemsSource = _widok;

            // Tiles and charts use all rows; the text and class filters affect only the grid.
            PokazKafle(PodsumowanieAnalizy.Policz(_wiersze));
            Wykresy.Struktura(chartStruktura, _wiersze);
            Wykresy.WiekZapasu(chartWiek, _wiersze);
            OdswiezLicznikZaznaczonych();

            // The literal 3 in the notice matches WierszyDemo.
            var demo = _demoListy ? " · WERSJA DEMO: prawdziwe są pierwsze 3 pozycje" : "";
            textStatus.Text = $"{_wiersze.Count:N0} pozycji · {OpisOkresu(_parametry)}" +
                              (czas.HasValue ? $" · policzono w {czas.Value.TotalSeconds:0.0} s" : "") + demo;
        }

        /// <summary>
        /// The warehouse name is taken from the combo's current selection; the dates come from the
        /// parameters.
        /// </summary>
        private string OpisOkresu(ParametryAnalizy par)
        {
            var magazyn = comboMagazyn.SelectedItem as PozycjaSlownika;
            return $"okres {par.DataOd:dd.MM.yyyy} - {par.DataDo:dd.MM.yyyy} ({par.DniOkresu} dni)" +
                   (par.OkresWPrzeszlosci ? $", stan na {par.DataDo:dd.MM.yyyy}" : ", stan dzisiejszy") +
                   " · magazyn: " + (magazyn?.Nazwa ?? "(wszystkie)");
        }

        private void PokazKafle(PodsumowanieAnalizy s)
        {
            // Null is passed when the list is cleared; every value tile shows a dash and both
            // descriptions are emptied.
            if (s == null)
            {
                foreach (var kafel in new[] { kafelPozycje, kafelWartosc, kafelMartwy, kafelWolne, kafelNadwyzka })
                    kafel.Text = "-";
                kafelMartwyOpis.Text = "";
                kafelWolneOpis.Text = "";
                return;
            }

            // Tiles use the user's culture: N2 for amounts with a currency suffix, N0 for counts.
            var k = CultureInfo.CurrentCulture;
            kafelPozycje.Text = s.Pozycje.ToString("N0", k);
            kafelWartosc.Text = s.WartoscZapasu.ToString("N2", k) + " zł";
            kafelMartwy.Text = s.MartweWartosc.ToString("N2", k) + " zł";
            kafelMartwyOpis.Text = $"{s.MartwePozycje.ToString("N0", k)} poz. · {s.MartweUdzialProc.ToString("0.0", k)} % wartości";
            kafelWolne.Text = s.WolneWartosc.ToString("N2", k) + " zł";
            kafelWolneOpis.Text = $"{s.WolnePozycje.ToString("N0", k)} poz.";
            kafelNadwyzka.Text = s.NadwyzkaWartosc.ToString("N2", k) + " zł";
        }

        /// <summary>Filtr tabelki: tekstowy (symbol/nazwa/grupa) i po klasach z listy rozwijanej.</summary>
        private bool Filtr(object o)
        {
            var w = (WierszAnalizy)o;
            // The class filter is checked first; a null set lets every class through.
            if (_filtrKlas != null && !_filtrKlas.Contains(w.Klasa)) return false;
            // The text matches if it occurs anywhere in the symbol, name or group, ignoring case
            // under the current culture; null fields never match.
            return _filtrTekstu.Length == 0
                   || Zawiera(w.Symbol, _filtrTekstu) || Zawiera(w.Nazwa, _filtrTekstu) || Zawiera(w.Grupa, _filtrTekstu);
        }

        private static bool Zawiera(string tekst, string szukane) =>
            tekst != null && tekst.IndexOf(szukane, StringComparison.CurrentCultureIgnoreCase) >= 0;

        private void textSzukaj_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Spaces around the search text are ignored; Refresh re-applies Filtr to the view.
            _filtrTekstu = textSzukaj.Text.Trim();
            _widok?.Refresh();
        }

        private void comboKlasa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tag = (comboKlasa.SelectedItem as ComboBoxItem)?.Tag as string;
            // An empty or missing tag clears the class filter. Otherwise it is a comma-separated
            // list of class numbers, so a tag such as "2,3" allows two classes.
            _filtrKlas = string.IsNullOrEmpty(tag)
                ? null
                : new HashSet<EKlasaRotacji>(tag.Split(',').Select(x => (EKlasaRotacji)int.Parse(x, CultureInfo.InvariantCulture)));
            _widok?.Refresh();
        }

        /// <summary>Kliknięcie kolumny na wykresie struktury wiekowej ustawia filtr klasy na tę kolumnę.</summary>
        private void chartStruktura_DataPointerDown(IChartView chartView, IEnumerable<ChartPoint> points)
        {
            // Only the first hit point is used; its Index is the bar position on the structure
            // chart.
            var punkt = points?.FirstOrDefault();
            if (punkt == null) return;

            var i = punkt.Index;
            // Indexes outside Wykresy.KlasyStruktury are ignored.
            if (i < 0 || i >= Wykresy.KlasyStruktury.Length) return;

            var tag = ((int)Wykresy.KlasyStruktury[i]).ToString(CultureInfo.InvariantCulture);
            // The combo change is queued on the dispatcher rather than made inside the chart's
            // pointer callback. If no item has exactly this tag, SelectedItem becomes null and the
            // class filter is cleared.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                comboKlasa.SelectedItem = comboKlasa.Items.OfType<ComboBoxItem>().FirstOrDefault(k => (string)k.Tag == tag);
            }));
        }

        #endregion

        #region Tabelka: sortowanie i widocznosc kolumn

        private void grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Sorting is delegated to Siatka; its warnings go to the log as warnings.
            Siatka.Sortuj(grid, e, m => MainWindow.Loguj(m, ERodzajInfo.Ostrzezenie));
        }

        private void ZbudujKolumny()
        {
            // The past-period flag is false when no list has been computed yet.
            Siatka.ZbudujKolumny(grid, Aktywny.Analiza_UkryteKolumny, _parametry?.OkresWPrzeszlosci == true,
                (Style)FindResource("DataGridKomorkaLiczba"));
        }

        private void ZbudujMenuKolumn()
        {
            menuKolumny.Items.Clear();
            // Passing true for the past-period flag lets the menu state cover every column
            // regardless of the current list; each column from KolumnyListy.Wszystkie gets a
            // checkable item.
            var widoczne = new HashSet<string>(Siatka.KolumnyWidoczne(Aktywny.Analiza_UkryteKolumny, true).Select(k => k.Id));
            foreach (var k in KolumnyListy.Wszystkie)
            {
                // StaysOpenOnClick lets several columns be toggled without reopening the menu; Tag
                // carries the column Id.
                var pozycja = new MenuItem { Header = k.Naglowek, IsCheckable = true, IsChecked = widoczne.Contains(k.Id), Tag = k.Id, StaysOpenOnClick = true };
                pozycja.Click += MenuKolumna_Click;
                menuKolumny.Items.Add(pozycja);
            }
        }

        private void MenuKolumna_Click(object sender, RoutedEventArgs e)
        {
            // The profile stores the Ids of unchecked items as the hidden-column list, and the
            // grid is rebuilt from it at once.
            Aktywny.Analiza_UkryteKolumny = menuKolumny.Items.OfType<MenuItem>()
                .Where(i => !i.IsChecked).Select(i => (string)i.Tag).ToList();
            ZbudujKolumny();
        }

        #endregion

        #region Zaznaczanie i okno stanów minimalnych

        /// <summary>Zmiana zaznaczenia wiersza odświeża licznik zaznaczonych.</summary>
        private void Wiersz_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the marking checkbox affects the counter; other property changes are ignored.
            if (e.PropertyName == nameof(WierszAnalizy.Zaznaczony)) OdswiezLicznikZaznaczonych();
        }

        private void OdswiezLicznikZaznaczonych()
        {
            // Counts marked rows across the whole list, including rows hidden by the filters.
            var liczba = _wiersze == null ? 0 : _wiersze.Count(w => w.Zaznaczony);
            textZaznaczono.Text = liczba > 0 ? "Zaznaczono: " + liczba.ToString("N0", CultureInfo.CurrentCulture) : "";
        }

        private void buttonZaznaczWidoczne_Click(object sender, RoutedEventArgs e)
        {
            if (_widok == null) return;
            // Enumerating the view marks only the rows that pass the current filters.
            foreach (WierszAnalizy w in _widok) w.Zaznaczony = true;
        }

        private void buttonOdznacz_Click(object sender, RoutedEventArgs e)
        {
            // Clears marking on every row, hidden ones included.
            if (_wiersze == null) return;
            foreach (var w in _wiersze) w.Zaznaczony = false;
        }

        private void menuZaznaczWiersze_Click(object sender, RoutedEventArgs e)
        {
            // Converts the grid's highlighted rows into marked rows; highlighting and marking are
            // separate.
            foreach (var w in grid.SelectedItems.OfType<WierszAnalizy>()) w.Zaznaczony = true;
        }

        private void menuKopiuj_Click(object sender, RoutedEventArgs e)
        {
            // The copy uses the same visible columns as the grid, in list order.
            var kolumny = Siatka.KolumnyWidoczne(Aktywny.Analiza_UkryteKolumny,
                _parametry?.OkresWPrzeszlosci == true);

            var sb = new StringBuilder();
            // Tab-separated text with one header line followed by one line per highlighted row.
            sb.AppendLine(string.Join("\t", kolumny.Select(k => k.Naglowek)));
            foreach (var w in grid.SelectedItems.OfType<WierszAnalizy>())
                sb.AppendLine(string.Join("\t", kolumny.Select(k => Tekst(k, w))));

            try
            {
                // A clipboard failure is reported as a warning instead of propagating.
                Schowek.Skopiuj(sb.ToString());
            }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "Kopiowanie", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private static string Tekst(KolumnaListy k, WierszAnalizy w)
        {
            // Null values become empty cells; otherwise the column's format string is applied, or
            // plain conversion when Siatka.Format returns null.
            var wartosc = k.Wartosc(w);
            if (wartosc == null) return "";
            var format = Siatka.Format(k.Format);
            return format != null ? string.Format(CultureInfo.CurrentCulture, format, wartosc) : Convert.ToString(wartosc, CultureInfo.CurrentCulture);
        }

        private void grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click whose source is bound to a row opens the chart; headers and
            // empty space do nothing.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is WierszAnalizy w)
                PokazWykresTowaru(w);
        }

        private void buttonWykresTowaru_Click(object sender, RoutedEventArgs e)
        {
            if (grid.SelectedItem is WierszAnalizy w) PokazWykresTowaru(w);
            else MessageBox.Show(Window.GetWindow(this), "Kliknij wiersz towaru na liście.", "Wykres towaru", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void PokazWykresTowaru(WierszAnalizy w)
        {
            // Needs both a computed list (for the period parameters) and a live connection.
            if (_parametry == null || MainWindow.DanePolaczeniaAktywne == null) return;

            // Pozycje zamaskowane w wersji demo nie pokazują wykresu.
            if (w.Demo)
            {
                MessageBox.Show(Window.GetWindow(this),
                    "Ograniczenie wersji demo: wykres jest dostępny dla pierwszych trzech pozycji listy. Aby zobaczyć wszystkie, kup licencję.",
                    "Wersja demo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Non-modal window owned by the tab's window, so several item charts can be open at
            // once.
            var okno = new WykresTowaruWindow(MainWindow.DanePolaczeniaAktywne, w, _parametry)
            {
                Owner = Window.GetWindow(this)
            };
            okno.Show();
        }

        private async void buttonEksport_Click(object sender, RoutedEventArgs e)
        {
            // Count is the filtered count, so an export with every row filtered out is refused as
            // well.
            if (_widok == null || _widok.Count == 0)
            {
                MessageBox.Show(Window.GetWindow(this), "Lista jest pusta. Najpierw kliknij „Wylicz”.", "Eksport", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The default file name includes today's date, e.g. "... 2024-05-31" style with
            // year-month-day.
            var dialog = new SaveFileDialog
            {
                Filter = "Excel|*.xlsx",
                Title = "Zapisz listę towarów",
                FileName = "Towary słabo rotujące " + DateTime.Today.ToString("yyyy-MM-dd")
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            // _parametry is set whenever _widok exists, since PokazWynik runs only after a run
            // stores it.
            var kolumny = Siatka.KolumnyWidoczne(Aktywny.Analiza_UkryteKolumny, _parametry.OkresWPrzeszlosci);
            // Exports the rows the view currently exposes, in the view's order and after the
            // filters.
            var wiersze = _widok.Cast<WierszAnalizy>().ToList();
            var opis = "Subiekt GT - Towary słabo rotujące · " +
                       (MainWindow.PodmiotAktywny != null ? MainWindow.PodmiotAktywny.NazwaDoTytulu + " · " : "") +
                       OpisOkresu(_parametry);

            try
            {
                buttonEksport.IsEnabled = false;
                // The file is written on a background task; the button stays disabled until the
                // finally block re-enables it.
                await Task.Run(() => EksportExcel.Zapisz(dialog.FileName, kolumny, wiersze, opis));
                MessageBox.Show(Window.GetWindow(this), "Zapisano " + wiersze.Count.ToString("N0", CultureInfo.CurrentCulture) + " pozycji:\n" + dialog.FileName,
                    "Eksport", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MainWindow.Loguj("Eksport do Excela: " + ex, ERodzajInfo.Blad);
                // The full exception goes to the log, while the user sees a hint plus the
                // exception message.
                MessageBox.Show(Window.GetWindow(this), "Nie udało się zapisać pliku. Sprawdź, czy nie jest otwarty w Excelu i czy masz prawo zapisu w tym katalogu.\n\n" + ex.Message,
                    "Błąd eksportu", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { buttonEksport.IsEnabled = true; }
        }

        private void buttonStanyMin_Click(object sender, RoutedEventArgs e)
        {
            // Takes marked rows from the whole list, including rows hidden by the current filters.
            var zaznaczone = _wiersze == null ? new List<WierszAnalizy>() : _wiersze.Where(w => w.Zaznaczony).ToList();
            // The log lists at most the first ten symbols.
            MainWindow.Loguj($"Okno stanów minimalnych: zaznaczonych {zaznaczone.Count} ({string.Join(", ", zaznaczone.Take(10).Select(w => w.Symbol))})", ERodzajInfo.Zwykly);
            if (zaznaczone.Count == 0)
            {
                MessageBox.Show(Window.GetWindow(this), "Zaznacz towary w pierwszej kolumnie listy (albo użyj „Zaznacz widoczne”), a potem kliknij ponownie.",
                    "Brak zaznaczonych towarów", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Modal; it receives the marked rows, the parameters of the last run and the active
            // profile.
            var okno = new StanyMinWindow(zaznaczone, _parametry, Aktywny) { Owner = Window.GetWindow(this) };
            okno.ShowDialog();

            // The list is not recounted automatically after saving; the status line asks for a new
            // run.
            if (okno.ZapisanoZmian > 0)
                textStatus.Text = "W Subiekcie zapisano zmiany " + okno.ZapisanoZmian.ToString("N0", CultureInfo.CurrentCulture)
                                  + " towarów. Kliknij „Wylicz”, żeby zobaczyć nowe stany minimalne na liście.";
        }

        #endregion

        #region Baner informacyjny

        /// <summary>Hyperlink w komunikacie o braku połączenia — przechodzi do zakładki startowej.</summary>
        private void LinkStart_Click(object sender, RoutedEventArgs e) => UstawieniaGlobalne.MainWindowRef?.PrzejdzDoStart();

        /// <summary>Otwiera w przeglądarce stronę z analizami BI.</summary>
        private void buttonAnalizyBI_Click(object sender, RoutedEventArgs e)
            => FunkcjeUI.OtworzAdres(UstawieniaGlobalne.LinkAnalizyBI);

        private void buttonUkryjBaner_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the banner; nothing is stored, so it reappears when the view is created
            // again.
            borderBaner.Visibility = Visibility.Collapsed;
        }

        #endregion

        /// <summary>Przełącznik panelu wykresów: zapamiętuje szerokość przy wyłączeniu i przywraca przy włączeniu.</summary>
        private void toggleWykresy_Click(object sender, RoutedEventArgs e)
        {
            bool pokaz = toggleWykresy.IsChecked == true;
            // The width is remembered only when it is non-zero, so hiding an already collapsed
            // panel keeps the earlier width instead of 0.
            if (!pokaz && kolumnaWykresow.Width.Value > 0)
                _szerokoscWykresow = kolumnaWykresow.Width;
            kolumnaWykresow.Width = pokaz ? _szerokoscWykresow : new GridLength(0);
            // The splitter column is 6 pixels wide when shown and collapses to 0 together with the
            // chart column.
            kolumnaSplittera.Width = new GridLength(pokaz ? 6 : 0);
            panelWykresow.Visibility = pokaz ? Visibility.Visible : Visibility.Collapsed;
            splitterWykresow.Visibility = panelWykresow.Visibility;
        }

    }
}
