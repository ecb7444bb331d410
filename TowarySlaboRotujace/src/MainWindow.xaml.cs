/*
 * Main window of a WPF tool that connects to a Subiekt GT database, checks licences, starts the
 * Sfera process and manages settings profiles. The steps run in a chain on the START screen. A
 * server test lists databases, choosing a database reads the company (podmiot) and its operators,
 * and the company's NIP feeds the licence check. The chosen company and its connection are kept in
 * static properties that other windows read. Async steps use generation counters and a check that
 * the active profile is still the same object, so late results are dropped. Control values go into
 * the active Profil only through ZapiszKontrolkiDoProfilu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TowarySlaboRotujace.Analiza;
using TowarySlaboRotujace.Dane;
using TowarySlaboRotujace.Dane.Analiza;
using TowarySlaboRotujace.Okna;
using TowarySlaboRotujace.Promo;
using TowarySlaboRotujace.Serwis;
using TowarySlaboRotujace.Sfera;
using TowarySlaboRotujace.UI_UserSettings;

namespace TowarySlaboRotujace
{
    public partial class MainWindow : Window
    {
        /// <summary>True, gdy konstruktor okna zakończył wczytywanie ustawień.</summary>
        public bool Zaladowany { get; private set; }

        /// <summary>Aktywny profil ustawień (wskaźnik do bieżącego obiektu w UIManager).</summary>
        private Profil Aktywny => UIManager.Ustawienia.Aktywny;

        /// <summary>Podmiot, z którym jest połączony program (null gdy brak połączenia).</summary>
        public static InfoPodmiotu PodmiotAktywny { get; private set; }

        /// <summary>Połączenie z bazą dla aktywnego podmiotu (null gdy brak).</summary>
        public static DanePolaczenia DanePolaczeniaAktywne { get; private set; }

        /// <summary>
        /// Szereguje odczyty licencji — w danej chwili trwa tylko jeden odczyt.
        /// </summary>
        private readonly SemaphoreSlim _kolejkaLicencji = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Generation counters. Each async operation increments its counter, keeps the new value,
        /// and after each await compares it with the current one. If a newer call has started
        /// since, the result is dropped. For example, two quick connection tests get 1 and 2. When
        /// the first finishes, 1 != 2, so it returns without touching the UI.
        /// </summary>
        private int _pokolenieSprawdzaniaLicencji;
        /// <summary>
        /// Incremented by each connection test and by a profile reset, so a test still running for
        /// the previous profile ends without effect.
        /// </summary>
        private int _pokoleniePolaczenia;
        /// <summary>
        /// Incremented by each company read and by UstawPodmiotNiepolaczony. Going to "not
        /// connected" therefore also cancels a read in progress.
        /// </summary>
        private int _pokoleniePodmiotu;
        /// <summary>
        /// While true, the SelectionChanged handlers of the profile and company combo boxes ignore
        /// events. This lets code refill the lists without starting a company read or a profile
        /// switch.
        /// </summary>
        private bool _wczytywanieProfilu;
        /// <summary>
        /// Makes sure the usage log is sent at most once per company selection or profile. It is
        /// reset when the company or the profile changes.
        /// </summary>
        private bool _logUzyciaWyslany;
        /// <summary>
        /// The Sfera start in progress (or the last one). ZapewnijSfereAsync uses it to hand the
        /// same task to overlapping callers.
        /// </summary>
        private Task<bool> _startSfery;
        /// <summary>
        /// Title taken from XAML. It is restored when no company is connected, and the company name
        /// is appended to it on connection.
        /// </summary>
        private readonly string TytulBazowy;
        /// <summary>
        /// Set by WczytajProfilDoKontrolek when SQL authentication is used and the stored encrypted
        /// password cannot be decrypted. The startup connection attempt is then skipped.
        /// </summary>
        private bool _hasloNieodczytywalne;
        /// <summary>
        /// Shown as a tooltip and in a message box when the saved SQL password cannot be decrypted.
        /// It points the user to the save button so the password is stored again.
        /// </summary>
        private const string KomunikatHasloNieodczytywalne =
            "Zapisane hasło do serwera SQL nie może być odczytane na tym koncie Windows " +
            "(zostało zapisane na innym koncie lub komputerze).\n\n" +
            "Wpisz hasło ponownie w sekcji „1. Połączenie z bazą danych” i kliknij ZAPISZ PROFIL.";

        // ------------------------------------------------------------------ inicjalizacja / Loaded

        public MainWindow()
        {
            // The title must be read after InitializeComponent, because only then does it hold the
            // value from XAML.
            InitializeComponent();
            TytulBazowy = this.Title;
            // A link that fails to parse as a Uri is ignored, and the hyperlink keeps whatever
            // NavigateUri the XAML gave it.
            try { hyperlinkPobierzWersje.NavigateUri = new Uri(UstawieniaGlobalne.LinkPobierz); } catch { }
            try { hyperlinkAllIn.NavigateUri = new Uri(UstawieniaGlobalne.LinkAllInclusive); } catch { }
            panelPromo.RozpocznijPobieranie(UstawieniaGlobalne.PromoLink);

            // The order matters: window geometry, then the profile list, then the controls of the
            // active profile. All of this runs before Zaladowany is set, so SizeChanged and the
            // SelectionChanged handlers ignore events raised during setup.
            PrzywrocGeometrieOkna();
            OdswiezListeProfili();
            WczytajProfilDoKontrolek();

            // Po zapisaniu ustawień analiza odświeża się według nowych ustawień profilu.
            Ustawienia_Ustawienia.Ustawienia_OgolneView.UstawieniaZapisane +=
                () => analizaView.UstawieniaProfiluZmienione();

            // From here on, the window-size and selection handlers react to the user.
            Zaladowany = true;
            // The version check runs in the background. Its exceptions are caught and logged
            // inside SprawdzWersjeAsync.
            _ = SprawdzWersjeAsync();
            // Published last, after the window is fully initialised, for code that needs the main
            // window through UstawieniaGlobalne.
            UstawieniaGlobalne.MainWindowRef = this;
        }

        /// <summary>
        /// The profile is restored only after the first render, so the window is already visible
        /// while connection and licence checks run.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            panelPromo.PokazAsync();
            // This catch only sees exceptions thrown before the first await. Later failures are
            // handled inside UruchomProfilPoStarcieAsync.
            try
            {
                _ = UruchomProfilPoStarcieAsync(ukryjEtykietePrzelaczania: false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas uruchamiania profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Odtwarza połączenie z bazą i stan licencji aktywnego profilu.
        /// </summary>
        private async Task UruchomProfilPoStarcieAsync(bool ukryjEtykietePrzelaczania)
        {
            // The profile is remembered by reference. After each await, a different Aktywny object
            // means the user switched profiles, and the rest of the work belongs to the new
            // profile's own startup.
            var profilStartu = Aktywny;
            try
            {
                // Profil skonfigurowany — odtwarzamy połączenie.
                if (Aktywny.MSSQL_SkonfigurowanoPolaczenie && _hasloNieodczytywalne)
                {
                    // Hasło nie daje się odczytać (zapisane DPAPI pod innym kontem Windows) —
                    // nie ma sensu testować połączenia pustym hasłem; pytamy od razu.
                    labelStatusExpSQL.ToolTip = KomunikatHasloNieodczytywalne;
                    // With an unreadable password the connection test is skipped entirely. The
                    // licence check below still runs, with no company NIP.
                    Loguj("Zapisane hasło SQL profilu „" + Aktywny.NazwaProfilu +
                          "” nie może być odczytane na tym koncie Windows (DPAPI) — " +
                          "pominięto automatyczne połączenie.", ERodzajInfo.Ostrzezenie);
                    MessageBox.Show(this, KomunikatHasloNieodczytywalne, "Hasło do wpisania",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (Aktywny.MSSQL_SkonfigurowanoPolaczenie)
                {
                    // A silent test does not save the profile afterwards. If it finds the saved
                    // company it also reads the company and its operators.
                    await TestujPolaczenieAsync(cicho: true);
                }

                // Returning after a switch leaves the loading label alone, because the new
                // profile's own run controls it. Clearing the flag makes the finally block skip
                // hiding it.
                if (!ReferenceEquals(Aktywny, profilStartu)) { ukryjEtykietePrzelaczania = false; return; }

                // The licence is checked after the connection, because SprawdzLicencjeAsync reads
                // the NIP from PodmiotAktywny, which the connection step fills.
                await SprawdzLicencjeAsync(wymusPobranieZSerwera: false);

                if (!ReferenceEquals(Aktywny, profilStartu)) { ukryjEtykietePrzelaczania = false; return; }

                // Sends nothing if no company got connected.
                WyslijLogUzyciaJesliTrzeba();
            }
            catch (Exception ex)
            {
                // Errors are shown but do not stop the program. The profile stays loaded with
                // whatever state the failed step reached.
                MessageBox.Show(this, "Błąd podczas wczytywania profilu:\n\n" + ex.Message, TytulBazowy, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The loading label is hidden only by the run that was started by a profile
                // switch, and only if that profile is still active.
                if (ukryjEtykietePrzelaczania && ReferenceEquals(Aktywny, profilStartu))
                    labelLadowanieProfilu.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Forces a WPF redraw before synchronous work. The empty delegate is queued at Render
        /// priority and Invoke waits for it, so pending layout and render work at higher priority
        /// is processed first. This makes the newly shown label appear on screen. Failures are
        /// ignored.
        /// </summary>
        private void OdswiezKontrolke(UIElement kontrolka)
        {
            try { kontrolka.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { })); }
            catch { }
        }

        /// <summary>
        /// A new PlikLog is created in the log directory for every message. Any failure is
        /// swallowed so logging cannot interrupt the caller.
        /// </summary>
        internal static void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            try { new PlikLog(UstawieniaGlobalne.SciezkaLogow, "program").Loguj(wiadomosc, rodzaj); }
            catch { /* logowanie nie może wyłączyć programu */ }
        }

        // ------------------------------------------------------------------ okno / nawigacja

        public void PrzejdzDoStart()
        {
            lewyTabControl.SelectedItem = tabItemStart;
        }

        /// <summary>
        /// Restores the maximised flag and size from settings. Zero or negative saved sizes are
        /// treated as "never saved".
        /// </summary>
        private void PrzywrocGeometrieOkna()
        {
            try
            {
                var t = UIManager.Ustawienia;
                if (t.Window_StateMaxim)
                    this.WindowState = WindowState.Maximized;
                if (t.Window_height > 0) this.Height = t.Window_height;
                if (t.Window_width > 0) this.Width = t.Window_width;
                double szerokoscEkranu = SystemParameters.VirtualScreenWidth;
                double wysokoscEkranu = SystemParameters.VirtualScreenHeight;
                double lewaKrawedz = SystemParameters.VirtualScreenLeft;
                double gornaKrawedz = SystemParameters.VirtualScreenTop;
                // The saved position is used only if the window's top-left corner plus 100 px fits
                // inside the virtual screen. For example, with a 1920 px wide screen at left 0,
                // posX 1850 gives 1950 > 1920. The position is rejected and the default startup
                // location applies, which keeps the window from opening off-screen after a monitor
                // change.
                if (t.Window_width > 0 &&
                    t.Window_posX >= lewaKrawedz && t.Window_posX + 100 <= lewaKrawedz + szerokoscEkranu &&
                    t.Window_posY >= gornaKrawedz && t.Window_posY + 100 <= gornaKrawedz + wysokoscEkranu)
                {
                    // WindowStartupLocation must be Manual, or the Left and Top set here would be
                    // overridden.
                    this.WindowStartupLocation = WindowStartupLocation.Manual;
                    this.Left = t.Window_posX;
                    this.Top = t.Window_posY;
                }
            }
            catch { }
        }

        /// <summary>
        /// Only updates the in-memory settings. Writing to disk happens when the profile is saved.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!Zaladowany) return;
            try { ZapamietajGeometrieOkna(); } catch { }
        }

        /// <summary>
        /// Size and position are recorded only in the Normal state. Maximising therefore keeps the
        /// last normal bounds, so restoring goes back to them.
        /// </summary>
        private void ZapamietajGeometrieOkna()
        {
            var t = UIManager.Ustawienia;
            t.Window_StateMaxim = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                t.Window_height = this.Height;
                t.Window_width = this.Width;
                t.Window_posX = this.Left;
                t.Window_posY = this.Top;
            }
        }

        // ------------------------------------------------------------------ ekran START

        private DanePolaczenia DaneZKontrolek(string baza)
        {
            // Builds connection data from the current, possibly unsaved, control values rather
            // than from the profile. A null base means a server-level connection, used to list the
            // databases.
            return new DanePolaczenia
            {
                Serwer = textBoxSqlSerwer.Text,
                AutentykacjaWindows = checkBoxAutentykacja.IsChecked == true,
                Uzytkownik = textBoxSqlUser.Text,
                Haslo = passwordBoxSqlPassword.Password,
                Baza = baza
            };
        }

        /// <summary>
        /// A null sender marks a programmatic call, which runs silently (no profile save
        /// afterwards). Clicks and the Enter key pass a real sender.
        /// </summary>
        private void buttonTestujSQL_Click(object sender, RoutedEventArgs e)
        {
            _ = TestujPolaczenieAsync(cicho: sender == null);
        }

        /// <summary>
        /// Lists the databases on the server, then selects the profile's company and reads it if it
        /// is present. On failure it marks the connection and the company as not connected. A
        /// non-silent successful run also saves the profile.
        /// </summary>
        private async Task TestujPolaczenieAsync(bool cicho)
        {
            var moje = ++_pokoleniePolaczenia;
            // The connection data is captured before the await, so later edits to the text boxes
            // do not affect this attempt.
            var dane = DaneZKontrolek(null);
            labelStatusExpSQL.Content = "Łączenie...";
            labelStatusExpSQL.ToolTip = null;
            textBlockBladSQL.Visibility = Visibility.Collapsed;
            // The button is disabled while the test runs. The finally re-enables it even if the
            // result turns out to be stale.
            buttonTestujSQL.IsEnabled = false;

            List<string> bazy = null;
            Exception blad = null;
            // The server query runs on a worker thread so the UI stays responsive. Any exception
            // is kept and handled after the generation check.
            try { bazy = await Task.Run(() => PolaczenieSubiekta.ListaPodmiotow(dane)); }
            catch (Exception ex) { blad = ex; }
            finally { buttonTestujSQL.IsEnabled = true; }

            // A newer test or a profile reset has started since this one, so its result is
            // dropped.
            if (moje != _pokoleniePolaczenia) return;

            if (blad != null)
            {
                // OpiszBlad turns the exception and the connection data into a message for the
                // user. The log records the raw exception type and text.
                string komunikat = PolaczenieSubiekta.OpiszBlad(blad, dane);
                Loguj("Test połączenia SQL (" + dane.Opis() + ") nieudany: " + blad.GetType().Name + ": " + blad.Message, ERodzajInfo.Blad);
                labelStatusExpSQL.Content = UstawieniaGlobalne.StatusNiepolaczony;
                labelStatusExpSQL.ToolTip = komunikat;
                labelStatusPolaczeniaSQL.Content = UstawieniaGlobalne.StatusNiepolaczony;
                textBlockBladSQL.Text = komunikat;
                textBlockBladSQL.Visibility = Visibility.Visible;
                expanderPolaczenieZBaza.IsExpanded = true;
                ZmienExpanderNaCzerwono(expanderPolaczenieZBaza);
                // After a failure, the old database and operator lists no longer apply, so they
                // are cleared and any company state is reset.
                WyczyscListyPodmiotu();
                UstawPodmiotNiepolaczony();
                return;
            }

            labelStatusExpSQL.Content = UstawieniaGlobalne.StatusPolaczono;
            labelStatusPolaczeniaSQL.Content = UstawieniaGlobalne.StatusPolaczono;
            ZmienExpanderNaZielono(expanderPolaczenieZBaza);

            // Refilling the list with the flag set stops SelectionChanged from starting a second
            // company read. The read is started explicitly below.
            _wczytywanieProfilu = true;
            try
            {
                comboBoxPodmiot.Items.Clear();
                foreach (var baza in bazy) comboBoxPodmiot.Items.Add(baza);
                // The saved company is selected only if the server actually lists it. Otherwise
                // the selection is cleared.
                if (bazy.Contains(Aktywny.ERP_Podmiot))
                    comboBoxPodmiot.SelectedItem = Aktywny.ERP_Podmiot;
                else
                    comboBoxPodmiot.SelectedIndex = -1;
            }
            finally { _wczytywanieProfilu = false; }

            bool ok = true;
            if (comboBoxPodmiot.SelectedIndex >= 0)
            {
                // Połączono — zwijamy dane połączenia i rozwijamy sekcję Podmiot, by było
                // widać, z czym się połączyliśmy.
                expanderPolaczenieZBaza.IsExpanded = false;
                expanderPodmiot.IsExpanded = true;
                // The saved company is read explicitly, because the selection above was made with
                // SelectionChanged suppressed.
                ok = await WczytajInfoPodmiotuAsync(Aktywny.ERP_Podmiot, cicho);
            }
            else
            {
                // The saved company is missing from this server, so it is shown as not connected
                // with a hint to pick one. The profile value itself is not cleared.
                expanderPodmiot.IsExpanded = true;
                UstawPodmiotNiepolaczony();
                if (!string.IsNullOrWhiteSpace(Aktywny.ERP_Podmiot))
                    textBlockPodmiotInfo.Text = "Podmiot „" + Aktywny.ERP_Podmiot + "” zapisany w profilu nie jest dostępny na tym serwerze. Wskaż podmiot z listy.";
            }

            // The company read also awaited, so staleness is checked again before saving.
            if (moje != _pokoleniePolaczenia) return;
            // The profile is saved only after a user-started test that also read the company
            // successfully.
            if (!cicho && ok)
                ZapiszProfilPoCichu();
        }

        /// <summary>
        /// Clears both lists without raising the selection handlers.
        /// </summary>
        private void WyczyscListyPodmiotu()
        {
            _wczytywanieProfilu = true;
            try
            {
                comboBoxPodmiot.Items.Clear();
                comboBoxOperator.Items.Clear();
            }
            finally { _wczytywanieProfilu = false; }
        }

        /// <summary>
        /// Reacts only to user changes after startup. Programmatic refills are filtered by
        /// _wczytywanieProfilu, and a cleared selection is ignored.
        /// </summary>
        private void comboBoxPodmiot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!Zaladowany || _wczytywanieProfilu) return;
            if (!(comboBoxPodmiot.SelectedItem is string baza) || string.IsNullOrWhiteSpace(baza)) return;
            _ = PoWyborzePodmiotuAsync(baza);
        }

        /// <summary>Po wyborze podmiotu wczytuje jego dane i sprawdza licencję.</summary>
        private async Task PoWyborzePodmiotuAsync(string podmiot)
        {
            var profilStartu = Aktywny;
            _logUzyciaWyslany = false;
            bool ok = await WczytajInfoPodmiotuAsync(podmiot, cicho: false);
            // Nothing is saved or checked against the profile the user has just left.
            if (!ReferenceEquals(Aktywny, profilStartu)) return; // w międzyczasie zmienił się profil
            // Licencja zależy od NIP-u podmiotu, więc po zmianie podmiotu trzeba ją sprawdzić od nowa.
            await SprawdzLicencjeAsync(wymusPobranieZSerwera: false);
            if (!ReferenceEquals(Aktywny, profilStartu)) return;
            // The licence is re-checked even if the read failed. The profile is saved and usage
            // logged only after a successful read.
            if (ok)
            {
                WyslijLogUzyciaJesliTrzeba();
                ZapiszProfilPoCichu();
            }
        }

        /// <summary>
        /// Reads the company's details and its operators, then publishes the company and its
        /// connection through the static properties. It returns true on success. It returns false
        /// on failure or when a newer read or a reset superseded it.
        /// </summary>
        private async Task<bool> WczytajInfoPodmiotuAsync(string podmiot, bool cicho)
        {
            // Also invalidated by UstawPodmiotNiepolaczony, which increments the same counter.
            int moje = ++_pokoleniePodmiotu;
            var dane = DaneZKontrolek(podmiot);
            // The published state is cleared first, so during the read the rest of the program
            // sees no connection.
            PodmiotAktywny = null;
            DanePolaczeniaAktywne = null;
            UstawStatusPodmiotu("Sprawdzanie...", "", UstawieniaGlobalne.KolorOstrzezenie);
            // A running Sfera that belongs to another database or server is ended before
            // switching.
            ZakonczSfereJesliInnyPodmiot(podmiot);
            // Lets the analysis view react to the cleared connection straight away.
            OdswiezAnalize();

            InfoPodmiotu info = null;
            List<OperatorSubiekta> operatorzy = null;
            Exception blad = null;
            try
            {
                // Both reads share one try block. A failure in either one means no company state
                // is published.
                info = await Task.Run(() => PolaczenieSubiekta.PobierzInfoPodmiotu(dane));
                // The operator list is read with the argument 30.
                operatorzy = await Task.Run(() => SlownikiPodmiotu.Operatorzy(dane, 30));
            }
            catch (Exception ex) { blad = ex; }

            // A stale read returns false without touching the UI. Its caller checks its own
            // conditions as well.
            if (moje != _pokoleniePodmiotu) return false;

            if (blad != null)
            {
                string komunikat = PolaczenieSubiekta.OpiszBlad(blad, dane);
                Loguj("Odczyt podmiotu " + podmiot + " nieudany: " + blad.GetType().Name + ": " + blad.Message, ERodzajInfo.Blad);
                UstawStatusPodmiotu("Błąd połączenia", "", UstawieniaGlobalne.KolorBlad);
                labelStatusExpPodmiot.ToolTip = komunikat;
                textBlockPodmiotInfo.Text = komunikat;
                ZmienExpanderNaCzerwono(expanderPodmiot);
                expanderPodmiot.IsExpanded = true;
                comboBoxOperator.Items.Clear();
                this.Title = TytulBazowy;
                OdswiezAnalize();
                return false;
            }

            // The published state is set only here, after both reads succeeded and the generation
            // still matches.
            PodmiotAktywny = info;
            DanePolaczeniaAktywne = dane;
            // Example: a company whose title name is "Shop" with NIP 1234567890 and an empty
            // WersjaGT gives "Shop · NIP 1234567890". The version part appears only when it is
            // known.
            string opis = info.NazwaDoTytulu + " · NIP " + info.NIP +
                (string.IsNullOrEmpty(info.WersjaGT) ? "" : " · Subiekt GT " + info.WersjaGT);
            UstawStatusPodmiotu(UstawieniaGlobalne.StatusPolaczono, opis, UstawieniaGlobalne.KolorSukces);
            labelStatusExpPodmiot.ToolTip = null;
            textBlockPodmiotInfo.Text = info.NazwaPelna +
                (string.IsNullOrEmpty(info.Miejscowosc) ? "" : ", " + info.Miejscowosc) +
                "\nNIP: " + info.NIP + "\nBaza: " + info.Baza +
                (string.IsNullOrEmpty(info.WersjaGT) ? "" : " · Subiekt GT " + info.WersjaGT) +
                (string.IsNullOrEmpty(info.WersjaBazy) ? "" : " (" + info.WersjaBazy + ")");
            ZmienExpanderNaZielono(expanderPodmiot);
            this.Title = TytulBazowy + " - " + info.NazwaDoTytulu;

            // Shows or hides the Subiekt GT version warning based on the version just read.
            PokazOstrzezenieWersji(info.WersjaGT);
            // Replaces the saved-operator placeholder with the real operators and re-selects the
            // saved one.
            WypelnijOperatorow(operatorzy);

            // The log records the flag CzyPodmiotInsERT when it is false, as a warning mark.
            Loguj("Połączono z podmiotem „" + info.NazwaPelna + "” (baza " + info.Baza + ", NIP " +
                info.NIP + "), Subiekt GT " + (string.IsNullOrEmpty(info.WersjaGT) ? "wersja nieznana" : info.WersjaGT) +
                (string.IsNullOrEmpty(info.WersjaBazy) ? "" : " / " + info.WersjaBazy) +
                (info.CzyPodmiotInsERT ? "" : " [uwaga: brak znacznika inspdm]"), ERodzajInfo.Sukces);
            OdswiezAnalize();
            return true;
        }

        /// <summary>
        /// The saved operator is matched by NazwaSfery, ignoring case. If nothing matches, the
        /// selection becomes null. A null list leaves the combo box empty.
        /// </summary>
        private void WypelnijOperatorow(List<OperatorSubiekta> operatorzy)
        {
            _wczytywanieProfilu = true;
            try
            {
                comboBoxOperator.Items.Clear();
                foreach (var o in operatorzy ?? new List<OperatorSubiekta>()) comboBoxOperator.Items.Add(o);
                // zapamiętany operator: dopasuj po nazwie Sfery
                var zapamietany = comboBoxOperator.Items.OfType<OperatorSubiekta>().FirstOrDefault(o =>
                    string.Equals(o.NazwaSfery, Aktywny.ERP_Operator, StringComparison.OrdinalIgnoreCase));
                comboBoxOperator.SelectedItem = zapamietany;
            }
            finally { _wczytywanieProfilu = false; }
        }

        /// <summary>
        /// WersjaSubiekta.Komunikat returns null when there is nothing to warn about. In that case
        /// the banner is collapsed and nothing is logged.
        /// </summary>
        private void PokazOstrzezenieWersji(string wersjaGT)
        {
            string ostrzezenie = WersjaSubiekta.Komunikat(wersjaGT);
            borderOstrzezenieWersji.Visibility = ostrzezenie == null ? Visibility.Collapsed : Visibility.Visible;
            textBlockOstrzezenieWersji.Text = ostrzezenie ?? "";
            if (ostrzezenie != null) Loguj("Wersja Subiekta GT: " + ostrzezenie, ERodzajInfo.Ostrzezenie);
        }

        /// <summary>
        /// Resets the company section to "not connected". Incrementing the generation makes any
        /// company read still in flight drop its result. Passing null ends Sfera if it is running.
        /// </summary>
        private void UstawPodmiotNiepolaczony()
        {
            _pokoleniePodmiotu++;
            PodmiotAktywny = null;
            DanePolaczeniaAktywne = null;
            borderOstrzezenieWersji.Visibility = Visibility.Collapsed;
            UstawStatusPodmiotu(UstawieniaGlobalne.StatusNiepolaczony, "", UstawieniaGlobalne.KolorOstrzezenie);
            labelStatusExpPodmiot.ToolTip = null;
            textBlockPodmiotInfo.Text = "";
            ZmienExpanderNaCzerwono(expanderPodmiot);
            this.Title = TytulBazowy;
            ZakonczSfereJesliInnyPodmiot(null);
            OdswiezAnalize();
        }

        /// <summary>
        /// The status is written to both the START-screen label and the expander header label so
        /// the two stay in sync.
        /// </summary>
        private void UstawStatusPodmiotu(string status, string opis, Brush kolorOpisu)
        {
            labelStatusPodmiotu.Content = status;
            labelStatusExpPodmiot.Content = status;
            labelStatusPodmiotuOpis.Text = opis;
            labelStatusPodmiotuOpis.Foreground = kolorOpisu;
        }

        private void OdswiezAnalize()
        {
            analizaView?.OdswiezPolaczenie();
        }

        /// <summary>
        /// Log uruchomienia wysyłany na serwer w tle — raz po połączeniu z podmiotem.
        /// Błąd wysyłki nie przerywa pracy.
        /// </summary>
        private void WyslijLogUzyciaJesliTrzeba()
        {
            // The flag is set before sending, so a failed send is not retried for this company.
            if (_logUzyciaWyslany || PodmiotAktywny == null) return;
            _logUzyciaWyslany = true;
            // The NIPs and the database are copied into locals on the UI thread before Task.Run,
            // so the background send does not read PodmiotAktywny, which can change.
            string nipLicencji = UstawieniaGlobalne.Nip;
            string nipPodmiotu = PodmiotAktywny.NIP;
            string baza = PodmiotAktywny.Baza;
            _ = Task.Run(() => LogSerwera.WyslijLogUruchomienia(nipLicencji, nipPodmiotu, baza));
        }

        /// <summary>
        /// With Windows authentication, the SQL login fields do not apply and are disabled.
        /// </summary>
        private void checkBoxAutentykacja_Checked(object sender, RoutedEventArgs e)
        {
            textBoxSqlUser.IsEnabled = false;
            passwordBoxSqlPassword.IsEnabled = false;
        }

        private void checkBoxAutentykacja_Unchecked(object sender, RoutedEventArgs e)
        {
            textBoxSqlUser.IsEnabled = true;
            passwordBoxSqlPassword.IsEnabled = true;
        }

        // ------------------------------------------------------------------ Sfera

        private void buttonUruchomSfere_Click(object sender, RoutedEventArgs e)
        {
            _ = ZapewnijSfereAsync(this, pokazPotwierdzenie: true);
        }

        /// <summary>
        /// Zapewnia działający proces Sfery dla aktywnego podmiotu.
        /// Bezpieczne przy wywołaniach współbieżnych — drugi czeka na pierwszy.
        /// </summary>
        public Task<bool> ZapewnijSfereAsync(Window wlasciciel, bool pokazPotwierdzenie)
        {
            if (_startSfery != null && !_startSfery.IsCompleted)
                return _startSfery;
            _startSfery = UruchomSfereAsync(wlasciciel, pokazPotwierdzenie);
            return _startSfery;
        }

        /// <summary>
        /// Starts Sfera for the connected company with the operator from the START screen. It
        /// returns true when Sfera runs on that company.
        /// </summary>
        private async Task<bool> UruchomSfereAsync(Window wlasciciel, bool pokazPotwierdzenie)
        {
            var dane = DanePolaczeniaAktywne;
            if (PodmiotAktywny == null || dane == null)
                return PokazBrakPolaczeniaDlaSfery(wlasciciel);

            // If Sfera already runs on this server and database, it is not restarted.
            if (SferaDzialaNaAktywnymPodmiocie())
            {
                if (pokazPotwierdzenie)
                    PokazSferaDziala(wlasciciel);
                return true;
            }

            // A null name means no operator could be found. NazwaOperatoraZEkranu has already
            // brought the START tab and the Sfera section into view.
            string nazwaOperatora = NazwaOperatoraZEkranu();
            if (nazwaOperatora == null)
            {
                MessageBox.Show(wlasciciel, "Wybierz operatora Subiekta GT na ekranie START (krok 3. Sfera).",
                    "Brak operatora", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The operator password comes from the password box, and after a successful start it
            // is saved into the profile.
            string haslo = passwordBoxOperator.Password;
            UstawStatusSfery("Uruchamianie...", UstawieniaGlobalne.KolorOstrzezenie);
            buttonUruchomSfere.IsEnabled = false;
            try
            {
                var info = await SferaService.UruchomAsync(dane, nazwaOperatora, haslo);
                // The start was awaited, and the active company may have changed meanwhile. A
                // process started for a company that is no longer active is ended again.
                if (!SferaDzialaNaAktywnymPodmiocie()) // użytkownik zmienił podmiot w trakcie
                {
                    await SferaService.ZakonczAsync();
                    UstawStatusSfery("Nieuruchomiona", Brushes.Black);
                    return false;
                }

                PoUdanymStarcieSfery(info, nazwaOperatora, haslo);
                if (pokazPotwierdzenie)
                    PokazSferaDziala(wlasciciel);
                return true;
            }
            catch (Exception ex)
            {
                // A failed start is reported through PokazBladSfery, which sends licence errors to
                // a dedicated window.
                UstawStatusSfery("Błąd uruchomienia", UstawieniaGlobalne.KolorBlad);
                ZmienExpanderNaCzerwono(expanderSfera);
                PokazBladSfery(wlasciciel, ex.Message);
                return false;
            }
            finally
            {
                // Re-enables the button on every path, including the early return after a company
                // change.
                buttonUruchomSfere.IsEnabled = true;
            }
        }

        /// <summary>
        /// Always returns false, so callers can return its result directly.
        /// </summary>
        private static bool PokazBrakPolaczeniaDlaSfery(Window wlasciciel)
        {
            MessageBox.Show(wlasciciel, "Najpierw połącz program z podmiotem Subiekta GT (ekran START, kroki 1 i 2).",
                "Brak połączenia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>Sfera działa i dotyczy aktywnego podmiotu.</summary>
        private static bool SferaDzialaNaAktywnymPodmiocie()
        {
            return SferaService.Uruchomiona &&
                   DanePolaczeniaAktywne != null &&
                   string.Equals(SferaService.BazaUruchomiona, DanePolaczeniaAktywne.Baza, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(SferaService.SerwerUruchomiony, DanePolaczeniaAktywne.Serwer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Operator z ekranu START; zwraca <c>null</c> i pokazuje zakładkę Start, jeśli nie wybrano.</summary>
        private string NazwaOperatoraZEkranu()
        {
            // Prefers the operator selected in the combo box. If there is none, it falls back to
            // the name saved in the profile.
            var zProfilu = comboBoxOperator.SelectedItem as OperatorSubiekta;
            string nazwaOperatora = zProfilu != null ? zProfilu.NazwaSfery : Aktywny.ERP_Operator;
            if (!string.IsNullOrWhiteSpace(nazwaOperatora)) return nazwaOperatora;
            expanderSfera.IsExpanded = true;
            lewyTabControl.SelectedItem = tabItemStart;
            return null;
        }

        /// <summary>
        /// The operator name and password are stored only after Sfera actually started with them.
        /// </summary>
        private void PoUdanymStarcieSfery(InfoSfery info, string nazwaOperatora, string haslo)
        {
            Loguj("Sfera uruchomiona: podmiot „" + info.Podmiot + "”, Subiekt GT " + info.Wersja +
                  ", operator " + info.Operator + ", proces " + info.IdProcesu, ERodzajInfo.Sukces);
            // A NIP mismatch between Sfera and the database is only logged. It does not stop the
            // start.
            if (!string.IsNullOrWhiteSpace(info.Nip) && !UstawieniaGlobalne.NipZgodny(info.Nip, PodmiotAktywny.NIP))
                Loguj("NIP podmiotu ze Sfery (" + info.Nip + ") różni się od NIP-u z bazy (" + PodmiotAktywny.NIP + ").",
                    ERodzajInfo.Ostrzezenie);

            UstawStatusSfery("Uruchomiona (" + info.Operator + ")", UstawieniaGlobalne.KolorSukces);
            ZmienExpanderNaZielono(expanderSfera);
            Aktywny.ERP_Operator = nazwaOperatora;
            Aktywny.ERP_OperatorHaslo = haslo;
            ZapiszProfilPoCichu();
        }

        /// <summary>
        /// Reads the current SferaService.Info. Empty strings are used if it is null.
        /// </summary>
        private void PokazSferaDziala(Window wlasciciel)
        {
            var info = SferaService.Info;
            MessageBox.Show(wlasciciel,
                "Sfera działa w tle.\n\nPodmiot: " + (info != null ? info.Podmiot : "") +
                "\nOperator: " + (info != null ? info.Operator : "") +
                "\n\nProgram może teraz wprowadzać zmiany w Subiekcie GT.",
                "Sfera uruchomiona", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Brak licencji na używanie Sfery to nie zwykły błąd: prowadzi do okna „Brak Sfery”.
        /// Czy komunikat to brak licencji rozstrzyga BrakSferyWindow.CzyBladLicencjiSfery.
        /// </summary>
        private static void PokazBladSfery(Window wlasciciel, string komunikat)
        {
            // Licence failures get their own window. If that window cannot be shown, the error is
            // logged and the plain message box is used instead.
            if (BrakSferyWindow.CzyBladLicencjiSfery(komunikat))
            {
                try
                {
                    var okno = new BrakSferyWindow { Owner = wlasciciel };
                    okno.PokazKomunikatSubiekta(komunikat);
                    okno.ShowDialog();
                    return;
                }
                catch (Exception ex)
                {
                    Loguj("Okno „Brak Sfery”: " + ex.Message, ERodzajInfo.Blad);
                    // zwykłe okno poniżej
                }
            }
            MessageBox.Show(wlasciciel, komunikat, "Błąd uruchomienia Sfery", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void UstawStatusSfery(string status, Brush kolor)
        {
            labelStatusSfery.Content = status;
            labelStatusExpSfery.Content = status;
            labelStatusSfery.Foreground = kolor;
            labelStatusExpSfery.Foreground = kolor;
        }

        /// <summary>
        /// Ends Sfera unless it already runs on the given database and the server typed in the text
        /// box. A null database always ends it. Nothing happens if Sfera is not running.
        /// </summary>
        private void ZakonczSfereJesliInnyPodmiot(string nowyPodmiot)
        {
            if (!SferaService.Uruchomiona) return;
            if (nowyPodmiot != null &&
                string.Equals(SferaService.BazaUruchomiona, nowyPodmiot, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(SferaService.SerwerUruchomiony, textBoxSqlSerwer.Text, StringComparison.OrdinalIgnoreCase))
                return;
            // The end call is not awaited. The status is shown as stopped straight away.
            SferaService.ZakonczAsync();
            UstawStatusSfery("Nieuruchomiona", Brushes.Black);
            ZmienExpanderNaCzerwono(expanderSfera);
        }

        // ------------------------------------------------------------------ ekran START, licencja

        private void buttonSprawdzLicencje_Click(object sender, RoutedEventArgs e)
        {
            // A null sender (Enter in a licence field) checks without forcing a server download. A
            // real click forces it.
            if (sender == null)
                _ = SprawdzLicencjeAsync(wymusPobranieZSerwera: false);
            else
                _ = SprawdzLicencjeAsync(wymusPobranieZSerwera: true);
        }

        /// <summary>
        /// Sprawdza licencję podstawową i All in. Kliknięcie przycisku wymusza pobranie
        /// stanu z serwera.
        /// </summary>
        internal async Task SprawdzLicencjeAsync(bool wymusPobranieZSerwera)
        {
            var moje = ++_pokolenieSprawdzaniaLicencji;
            string nip = textBoxNip.Text.Trim();
            string klucz = textBoxKlucz.Text.Replace(" ", "").Trim();
            // The company NIP is taken from the connected company. It is null when no company is
            // connected.
            string nipPodmiotu = PodmiotAktywny != null ? PodmiotAktywny.NIP : null;

            UstawStatusLicencji("Sprawdzanie...", "", UstawieniaGlobalne.KolorOstrzezenie);

            // Jeden odczyt naraz (zob. _kolejkaLicencji).
            await _kolejkaLicencji.WaitAsync();
            StanLicencji stan;
            try
            {
                // Forced checks allow 3 attempts, normal checks 2.
                int proby = wymusPobranieZSerwera ? 3 : 2;
                stan = await Task.Run(() =>
                {
                    lock (UstawieniaGlobalne.BlokadaOdswiezania)
                        return UstawieniaGlobalne.OdswiezStanLicencji(nip, klucz, nipPodmiotu, proby,
                            wymusPobranie: wymusPobranieZSerwera);
                });
            }
            finally
            {
                // Released in finally, so a failing refresh does not block later checks.
                _kolejkaLicencji.Release();
            }

            // Only the newest check updates the UI. Older ones have still updated the shared
            // licence state in UstawieniaGlobalne.
            if (moje != _pokolenieSprawdzaniaLicencji) return;

            // Demo caused by a missing key or NIP is normal for an unfilled profile and is not
            // logged.
            if (UstawieniaGlobalne.Demo && UstawieniaGlobalne.PowodDemo != EPowodDemo.BrakKluczaLubNip)
                Loguj("Licencja: tryb demo — " + UstawieniaGlobalne.OpisPowoduDemo(), ERodzajInfo.Ostrzezenie);

            // Only a forced check saves the profile, which stores the NIP and key typed in.
            PokazStanLicencji(stan, nip, klucz, formatDaty: "dd-MM-yyyy", zapiszProfil: wymusPobranieZSerwera);
        }

        /// <summary>
        /// Shows the basic licence, then the All in status. It tells the analysis view that the
        /// licence changed and saves the profile if asked. A null basic status is treated as an
        /// empty one.
        /// </summary>
        private void PokazStanLicencji(StanLicencji stan, string nip, string klucz, string formatDaty, bool zapiszProfil)
        {
            var status = stan.Podstawowa ?? new StatusLicencji();

            // The word "demo" in either field, in any letter case, shows DEMO in green whatever
            // the Demo flag says.
            if (klucz.ToLower() == "demo" || nip.ToLower() == "demo")
            {
                UstawStatusLicencji("DEMO", "", UstawieniaGlobalne.KolorOstrzezenie);
                ZmienExpanderNaZielono(expanderLicencja);
            }
            else if (!UstawieniaGlobalne.Demo)
            {
                // Expiry text: "dożywotnio" for a perpetual licence, otherwise "do" plus the date
                // in the given format, or empty when no date is set.
                UstawStatusLicencji("Aktywna",
                    status.Bezterminowa ? "dożywotnio" : (status.WaznaDo.HasValue ? "do " + status.WaznaDo.Value.ToString(formatDaty) : ""),
                    UstawieniaGlobalne.KolorSukces);
                expanderLicencja.IsExpanded = false;
                ZmienExpanderNaZielono(expanderLicencja);
            }
            else
            {
                // In demo mode the reason decides the label. Unlisted reasons, including a missing
                // key or NIP, fall to "Brak takiej licencji".
                switch (UstawieniaGlobalne.PowodDemo)
                {
                    case EPowodDemo.Zablokowana:
                        UstawStatusLicencji(string.IsNullOrEmpty(UstawieniaGlobalne.PowodDemoSzczegoly) ? "Zablokowana" : "Zablokowana:",
                            UstawieniaGlobalne.PowodDemoSzczegoly, UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.Wygasla:
                        UstawStatusLicencji("Wygasła", UstawieniaGlobalne.PowodDemoSzczegoly, UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.BlednyKlucz:
                        UstawStatusLicencji("Błędny klucz", "", UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.BladPobrania:
                        UstawStatusLicencji("Błąd pobrania licencji", "", UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.NiezgodnyNip:
                        UstawStatusLicencji("Licencja na inny NIP", UstawieniaGlobalne.PowodDemoSzczegoly, UstawieniaGlobalne.KolorBlad);
                        break;
                    default:
                        UstawStatusLicencji("Brak takiej licencji", "", UstawieniaGlobalne.KolorBlad);
                        break;
                }
                ZmienExpanderNaCzerwono(expanderLicencja);
            }

            // A missing All in status is handled inside PokazStatusAllIn.
            PokazStatusAllIn(stan.AllIn, formatDaty);
            analizaView?.LicencjaZmieniona();

            if (zapiszProfil)
                ZapiszProfilPoCichu();
        }

        /// <summary>
        /// The checks run in order and the first true one wins: valid, fetch error, blocked,
        /// expired, otherwise inactive. An expired status shows only the bare date, without "do".
        /// </summary>
        private void PokazStatusAllIn(StatusLicencji allIn, string formatDaty)
        {
            if (allIn == null) allIn = new StatusLicencji();
            string status, doKiedy = "";
            Brush kolor;
            if (allIn.Wazna)
            {
                status = "Aktywny";
                doKiedy = allIn.Bezterminowa ? "dożywotnio"
                    : (allIn.WaznaDo.HasValue ? "do " + allIn.WaznaDo.Value.ToString(formatDaty) : "");
                kolor = UstawieniaGlobalne.KolorSukces;
            }
            else if (allIn.BladPobrania)
            {
                status = "Błąd pobrania";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else if (allIn.Zablokowana)
            {
                status = "Zablokowany";
                doKiedy = allIn.Powod ?? "";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else if (allIn.Wygasla)
            {
                status = "Wygasł";
                doKiedy = allIn.WaznaDo.HasValue ? allIn.WaznaDo.Value.ToString(formatDaty) : "";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else
            {
                status = "Nieaktywny";
                kolor = UstawieniaGlobalne.KolorOstrzezenie;
            }
            labelStatusAllIn.Content = status;
            labelStatusExpAllIn.Content = status;
            labelStatusAllInDo.Content = doKiedy;
            labelStatusExpAllInDo.Content = doKiedy;
            labelStatusAllIn.Foreground = kolor;
            labelStatusExpAllIn.Foreground = kolor;
            labelStatusAllInDo.Foreground = kolor;
            labelStatusExpAllInDo.Foreground = kolor;
            // The All in purchase link is shown whenever All in is not valid.
            textBlockLinkAllIn.Visibility = allIn.Wazna ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UstawStatusLicencji(string status, string doKiedy, Brush kolorDoKiedy)
        {
            labelStatusLicencji.Content = status;
            labelStatusExpLicencji.Content = status;
            labelStatusLicencjiDo.Content = doKiedy;
            labelStatusExpLicencjiDo.Content = doKiedy;
            labelStatusLicencjiDo.Foreground = kolorDoKiedy;
            labelStatusExpLicencjiDo.Foreground = kolorDoKiedy;
        }

        public void ZmienExpanderNaZielono(Expander expander)
        {
            // The first FromArgb argument is alpha. At 20 of 255 the background is only a faint
            // tint over the expander.
            expander.Background = new SolidColorBrush(Color.FromArgb(20, 6, 122, 27));
        }

        public void ZmienExpanderNaCzerwono(Expander expander)
        {
            expander.Background = new SolidColorBrush(Color.FromArgb(20, 211, 5, 5));
        }

        // ------------------------------------------------------------------ profile

        private void OdswiezListeProfili()
        {
            try
            {
                // The flag stops the SelectedItem assignment below from being taken as a user's
                // profile switch.
                _wczytywanieProfilu = true;
                // Setting ItemsSource to null and back makes the combo box rebuild from the same
                // collection. This way added, removed and renamed profiles show up.
                comboBoxProfile.ItemsSource = null;
                comboBoxProfile.ItemsSource = UIManager.Ustawienia.Profile;
                comboBoxProfile.DisplayMemberPath = "NazwaProfilu";
                comboBoxProfile.SelectedItem = Aktywny;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas ładowania profili:\n\n" + ex.Message);
            }
            finally
            {
                _wczytywanieProfilu = false;
            }
        }

        /// <summary>
        /// Copies the active profile into the controls with the selection handlers suppressed.
        /// Company and operator can only be listed from the database, so for now each list holds
        /// just the saved value.
        /// </summary>
        private void WczytajProfilDoKontrolek()
        {
            try
            {
                _wczytywanieProfilu = true;
                var p = Aktywny;
                textBoxSqlSerwer.Text = p.MSSQL_Adres;
                textBoxSqlUser.Text = p.MSSQL_User;
                // Hasła zapisanego pod innym kontem Windows (DPAPI) nie da się odczytać —
                // pole zostaje puste, a dymek wyjaśnia przyczynę.
                _hasloNieodczytywalne = !p.MSSQL_Autentykacja &&
                                        !SzyfrowanieHasla.CzyMoznaOdszyfrowac(p.MSSQL_PasswordEnc);
                // An undecryptable SQL password leaves the box empty and the tooltip explains why.
                passwordBoxSqlPassword.Password = _hasloNieodczytywalne ? "" : p.MSSQL_Password;
                passwordBoxSqlPassword.ToolTip = _hasloNieodczytywalne ? KomunikatHasloNieodczytywalne : null;
                checkBoxAutentykacja.IsChecked = p.MSSQL_Autentykacja;

                // podmiot i operator są odczytane z bazy — startowo wiemy o nich tylko to,
                // co zapisano w profilu (pokazujemy jako oczekujące połączenie)
                comboBoxPodmiot.Items.Clear();
                if (!string.IsNullOrWhiteSpace(p.ERP_Podmiot))
                {
                    comboBoxPodmiot.Items.Add(p.ERP_Podmiot);
                    comboBoxPodmiot.SelectedIndex = 0;
                }
                comboBoxOperator.Items.Clear();
                if (!string.IsNullOrWhiteSpace(p.ERP_Operator))
                {
                    // Placeholder built from the saved name alone. WypelnijOperatorow replaces it
                    // with the real list after the company is read.
                    comboBoxOperator.Items.Add(new OperatorSubiekta { Nazwisko = p.ERP_Operator });
                    comboBoxOperator.SelectedIndex = 0;
                }
                // An operator password that cannot be decrypted is shown as empty.
                passwordBoxOperator.Password = SzyfrowanieHasla.CzyMoznaOdszyfrowac(p.ERP_OperatorHasloEnc)
                    ? p.ERP_OperatorHaslo
                    : "";

                textBoxNip.Text = p.Licencja_NIP;
                textBoxKlucz.Text = p.Licencja_Klucz;

                // The handlers are called directly because setting IsChecked to the value it
                // already has raises no event. This keeps the login fields' enabled state correct.
                if (checkBoxAutentykacja.IsChecked == true)
                    checkBoxAutentykacja_Checked(null, null);
                else
                    checkBoxAutentykacja_Unchecked(null, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania ustawień profilu:\n\n" + ex.Message);
            }
            finally
            {
                _wczytywanieProfilu = false;
            }
        }

        /// <summary>
        /// Writes controls back into Aktywny and asks the settings and analysis views to store
        /// their values. It does not write to disk. UIManager.Zapisz does that.
        /// </summary>
        private void ZapiszKontrolkiDoProfilu()
        {
            var p = Aktywny;
            p.MSSQL_Adres = textBoxSqlSerwer.Text;
            p.MSSQL_User = textBoxSqlUser.Text;
            p.MSSQL_Password = passwordBoxSqlPassword.Password;
            p.MSSQL_Autentykacja = checkBoxAutentykacja.IsChecked == true;
            // The configured flag is set only while the connection label reads "connected". It is
            // never cleared here.
            if (labelStatusPolaczeniaSQL.Content.ToString() == UstawieniaGlobalne.StatusPolaczono)
                p.MSSQL_SkonfigurowanoPolaczenie = true;

            // The company is saved only if it is the one actually connected. A selected but unread
            // or failed database does not overwrite the saved company.
            if (comboBoxPodmiot.SelectedItem is string szkicPodmiotu
                && !string.IsNullOrWhiteSpace(szkicPodmiotu)
                && PodmiotAktywny != null
                && string.Equals(PodmiotAktywny.Baza, szkicPodmiotu, StringComparison.OrdinalIgnoreCase))
            {
                p.ERP_Podmiot = szkicPodmiotu;
            }

            // A cleared operator selection keeps the operator that was saved before.
            if (comboBoxOperator.SelectedItem is OperatorSubiekta operatorSzkicu)
                p.ERP_Operator = operatorSzkicu.NazwaSfery;

            // The operator password is always written, so an empty box saves an empty password.
            p.ERP_OperatorHaslo = passwordBoxOperator.Password;

            p.Licencja_NIP = textBoxNip.Text;
            p.Licencja_Klucz = textBoxKlucz.Text;

            Ustawienia_Ustawienia?.ZapiszDoModelu();
            analizaView?.ZapiszDoProfilu();
            ZapamietajGeometrieOkna();
        }

        /// <summary>
        /// Saves without a success message. An exception is shown, but a false result from
        /// UIManager.Zapisz is not reported.
        /// </summary>
        private void ZapiszProfilPoCichu()
        {
            try
            {
                ZapiszKontrolkiDoProfilu();
                UIManager.Zapisz();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania ustawień profilu:\n\n" + ex.Message);
            }
        }

        private void buttonZapiszProfil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ZapiszKontrolkiDoProfilu();
                // UIManager.Zapisz reports failure through its return value. The details are in
                // the log.
                if (UIManager.Zapisz())
                    MessageBox.Show("Ustawienia profilu zostały zapisane.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("Nie udało się zapisać ustawień profilu. Szczegóły zapisano w logu (O programie, Katalog logów).", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania profilu:\n\n" + ex.Message);
            }
        }

        private void comboBoxProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting the profile that is already active does nothing.
            if (!Zaladowany || _wczytywanieProfilu) return;
            if (!(comboBoxProfile.SelectedItem is Profil p)) return;
            if (p.NazwaProfilu == UIManager.Ustawienia.AktywnyProfilNazwa) return;
            try
            {
                // The loading label is shown and forced to render before the synchronous work
                // below.
                labelLadowanieProfilu.Visibility = Visibility.Visible;
                OdswiezKontrolke(labelLadowanieProfilu);
                // Controls are written back before AktywnyProfilNazwa changes, so unsaved edits go
                // into the profile being left.
                ZapiszKontrolkiDoProfilu();
                UIManager.Ustawienia.AktywnyProfilNazwa = p.NazwaProfilu;
                UIManager.Zapisz();
                // The order is reset, load controls, reload views, then reconnect in the
                // background. The startup run hides the loading label when it finishes.
                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();
                // Od razu odtwarzamy stan nowego profilu.
                _ = UruchomProfilPoStarcieAsync(ukryjEtykietePrzelaczania: true);
            }
            catch (Exception ex)
            {
                labelLadowanieProfilu.Visibility = Visibility.Hidden;
                MessageBox.Show("Błąd podczas wczytywania profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>Czyści stan połączeń i licencji po zmianie profilu.</summary>
        private void ZresetujStanPoZmianieProfilu()
        {
            // Until the new profile's licence is checked, the program runs as demo without All in.
            UstawieniaGlobalne.Demo = true; // do czasu sprawdzenia licencji kolejnego profilu
            UstawieniaGlobalne.PowodDemo = EPowodDemo.BrakKluczaLubNip;
            UstawieniaGlobalne.PowodDemoSzczegoly = "";
            UstawieniaGlobalne.AllInclusive = false;
            // Makes any connection test still running for the old profile drop its result.
            _pokoleniePolaczenia++;
            _logUzyciaWyslany = false;
            labelStatusExpSQL.Content = UstawieniaGlobalne.StatusNiepolaczony;
            labelStatusExpSQL.ToolTip = null;
            labelStatusPolaczeniaSQL.Content = UstawieniaGlobalne.StatusNiepolaczony;
            ZmienExpanderNaCzerwono(expanderPolaczenieZBaza);
            UstawPodmiotNiepolaczony();
            UstawStatusSfery("Nieuruchomiona", Brushes.Black);
            UstawStatusLicencji("Nieaktywna", "", UstawieniaGlobalne.KolorOstrzezenie);
            ZmienExpanderNaCzerwono(expanderLicencja);
            // The All in labels are reset directly. PokazStatusAllIn would also update the
            // purchase link.
            foreach (var l in new[] { labelStatusAllIn, labelStatusExpAllIn })
            {
                l.Content = "Nieaktywny";
                l.Foreground = UstawieniaGlobalne.KolorOstrzezenie;
            }
            foreach (var l in new[] { labelStatusAllInDo, labelStatusExpAllInDo })
            {
                l.Content = "";
                l.Foreground = UstawieniaGlobalne.KolorOstrzezenie;
            }
            analizaView?.WyczyscPoZmianieProfilu();
        }

        private void OdswiezWidokiPoZmianieProfilu()
        {
            try
            {
                Ustawienia_Ustawienia.PrzeladujZProfilu();
                analizaView.PrzeladujZProfilu();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas odświeżania ustawień po zmianie profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// The current controls are saved into the old profile first, so switching to the new one
        /// does not lose them.
        /// </summary>
        private void buttonNowyProfil_Click(object sender, RoutedEventArgs e)
        {
            string nazwa = ZapytajONazweProfilu("Podaj nazwę nowego profilu:", "");
            if (nazwa == null) return;

            ZapiszKontrolkiDoProfilu();
            var nowy = new Profil { NazwaProfilu = nazwa };
            DodajIPrzelacz(nowy);
        }

        private void buttonKlonujProfil_Click(object sender, RoutedEventArgs e)
        {
            string nazwa = ZapytajONazweProfilu("Podaj nazwę kopii profilu:", "Kopia " + Aktywny.NazwaProfilu);
            if (nazwa == null) return;

            // Controls are saved before cloning, so the copy includes edits that were not yet
            // saved.
            ZapiszKontrolkiDoProfilu();
            var kopia = Aktywny.Klonuj();
            kopia.NazwaProfilu = nazwa;
            DodajIPrzelacz(kopia);
        }

        /// <summary>
        /// Adds the profile, makes it active, saves to disk, and then goes through the same reset
        /// and reload as a profile switch. UzupelnijBraki runs before the profile is added to the
        /// list.
        /// </summary>
        private void DodajIPrzelacz(Profil profil)
        {
            try
            {
                profil.UzupelnijBraki();
                UIManager.Ustawienia.Profile.Add(profil);
                UIManager.Ustawienia.AktywnyProfilNazwa = profil.NazwaProfilu;
                UIManager.Zapisz();
                OdswiezListeProfili();
                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();
                _ = UruchomProfilPoStarcieAsync(ukryjEtykietePrzelaczania: false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas dodawania profilu:\n\n" + ex.Message);
            }
        }

        private void buttonZmienNazweProfilu_Click(object sender, RoutedEventArgs e)
        {
            string biezaca = Aktywny.NazwaProfilu;
            string nazwa = ZapytajONazweProfilu("Podaj nową nazwę profilu:", biezaca, biezaca);
            // Cancelling or keeping the exact same name does nothing.
            if (nazwa == null || nazwa == biezaca) return;
            try
            {
                Aktywny.NazwaProfilu = nazwa;
                UIManager.Ustawienia.AktywnyProfilNazwa = nazwa;
                UIManager.Zapisz();
                OdswiezListeProfili();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zmiany nazwy profilu:\n\n" + ex.Message);
            }
        }

        private void buttonUsunProfil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // At least one profile must always exist, because the first remaining one becomes
                // active after a delete.
                if (UIManager.Ustawienia.Profile.Count <= 1)
                {
                    MessageBox.Show("Nie można usunąć jedynego profilu. Program musi mieć przynajmniej jedną konfigurację.",
                        "Nie można usunąć", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var aktualny = Aktywny;
                var odpowiedz = MessageBox.Show(
                    "Czy na pewno usunąć profil \"" + aktualny.NazwaProfilu + "\"?\n\nUsunięte zostaną wszystkie jego ustawienia: połączenie z serwerem, podmiot, operator i licencja.",
                    "Czy usunąć?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (odpowiedz != MessageBoxResult.Yes) return;

                UIManager.Ustawienia.Profile.Remove(aktualny);
                // After removal, the first profile in the list becomes active.
                UIManager.Ustawienia.AktywnyProfilNazwa = UIManager.Ustawienia.Profile[0].NazwaProfilu;
                UIManager.Zapisz();
                OdswiezListeProfili();
                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();
                _ = UruchomProfilPoStarcieAsync(ukryjEtykietePrzelaczania: false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas usuwania profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the trimmed name, or null when the dialog is cancelled, the name is empty or it
        /// clashes with another profile. A name that matches dozwolonaNazwa ignoring case skips the
        /// clash check, so a case-only rename such as "sklep" to "Sklep" is allowed.
        /// </summary>
        private string ZapytajONazweProfilu(string pytanie, string domyslna, string dozwolonaNazwa = null)
        {
            var okno = new WprowadzTekstWindow(pytanie, domyslna) { Owner = this };
            if (okno.ShowDialog() != true) return null;

            var nazwa = (okno.Odpowiedz ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nazwa))
            {
                MessageBox.Show("Nazwa profilu nie może być pusta.", "Błędna nazwa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            bool nazwaZachowana = dozwolonaNazwa != null && string.Equals(nazwa, dozwolonaNazwa, StringComparison.OrdinalIgnoreCase);
            if (!nazwaZachowana && UIManager.Ustawienia.CzyIstniejeProfil(nazwa))
            {
                MessageBox.Show("Istnieje już profil o nazwie \"" + nazwa + "\". Podaj inną nazwę.",
                    "Nazwa zajęta", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            return nazwa;
        }

        // ------------------------------------------------------------------ wersja programu

        internal async Task SprawdzWersjeAsync()
        {
            // The installed version is shown first, so it appears even if the download fails.
            labelWersjaZainstalowana.Content = UstawieniaGlobalne.Wersja;
            try
            {
                // info[0] is the latest version and info[1] an optional message. The array is
                // stored globally before validation, so CzyJestNowszaWersja and the About view can
                // use it.
                string[] info = await Task.Run(() => UstawieniaGlobalne.ApiZenrilor.PobierzInfoWersji(UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol));
                UstawieniaGlobalne.InfoOWersji = info;
                if (info == null || info.Length == 0 || string.IsNullOrWhiteSpace(info[0])) return;

                textBoxWersjaNajnowszaWartosc.Text = info[0];
                bool jestNowsza = UstawieniaGlobalne.CzyJestNowszaWersja();
                textBoxWersjaNajnowszaWartosc.Foreground = jestNowsza ? UstawieniaGlobalne.KolorBlad : UstawieniaGlobalne.KolorSukces;
                if (jestNowsza)
                    labelWersjaZainstalowana.Foreground = UstawieniaGlobalne.KolorBlad;

                // A message of "-" means no message. For example, {"2.1", "-"} gives an empty
                // message, so the text shown is the generated "newer version available" one, or
                // nothing if the installed version is current.
                string komunikat = info.Length > 1 ? (info[1] ?? "").Trim() : "";
                if (komunikat == "-") komunikat = "";
                string opisWersji = !string.IsNullOrWhiteSpace(komunikat)
                    ? komunikat
                    : (jestNowsza ? "Dostępna jest nowsza wersja (" + info[0] + "). Kliknij „Najnowsza wersja”, aby pobrać." : "");
                if (!string.IsNullOrWhiteSpace(opisWersji))
                {
                    textBoxWersjaInfo.Text = opisWersji;
                    textBoxWersjaInfo.Visibility = Visibility.Visible;
                }

                OProgramie_OProgramie?.OdswiezWersje();
            }
            catch (Exception ex)
            {
                Loguj("Sprawdzenie najnowszej wersji: " + ex.Message, ERodzajInfo.Ostrzezenie);
            }
        }

        /// <summary>
        /// Clicking the START tab checks the version again.
        /// </summary>
        private void tabItemStart_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _ = SprawdzWersjeAsync();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Marking the event handled stops the hyperlink's default navigation. Opening the
            // address is left to FunkcjeUI.
            if (e.Uri != null) FunkcjeUI.OtworzAdres(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        // ------------------------------------------------------------------ klawiatura

        private void textBoxSql_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in an SQL field passes the text box as sender, so the test is not silent and
            // saves the profile on success.
            if (e.Key == System.Windows.Input.Key.Return)
                buttonTestujSQL_Click(sender, null);
        }

        private void textBoxLicencja_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter passes the text box as sender. Since that is not null, the licence check
            // forces a server download.
            if (e.Key == System.Windows.Input.Key.Return)
                buttonSprawdzLicencje_Click(sender, null);
        }

        // ------------------------------------------------------------------ zamykanie

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The analysis view can cancel closing. Nothing is saved until it agrees.
            if (!analizaView.MoznaZamknac())
            {
                e.Cancel = true;
                return;
            }
            // The profile is saved before Sfera is ended, so the operator credentials are written
            // while the window is still intact.
            ZapiszProfilPoCichu();
            SferaService.ZakonczPrzyZamykaniu();
        }
    }
}
