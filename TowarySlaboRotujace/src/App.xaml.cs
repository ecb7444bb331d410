/*
 * Starts a WPF add-on and keeps its shared licence state. Application_Startup registers extra code
 * pages and hooks the dispatcher's unhandled-exception handler. It then makes sure only one
 * instance runs, loads settings through UIManager (importing 1.x settings on the first run), and
 * shows a loading window while MainWindow is built. UstawieniaGlobalne holds static state read
 * across the program: version, typed key, NIP, the Demo and AllInclusive flags, and per-NIP API
 * clients cached in a concurrent dictionary. OdswiezStanLicencji runs under a lock and calls
 * SprawdzPodstawowa, then a NIP comparison, then SprawdzAllIn; the PowodDemo it leaves behind is
 * what OpisPowoduDemo turns into text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TowarySlaboRotujace.Serwis;
using TowarySlaboRotujace.UI_UserSettings;

namespace TowarySlaboRotujace
{
    /// <summary>
    /// Logika interakcji dla klasy App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned only after the main window has been shown, so a null value means startup is
        /// still in progress; both the listener callback and the unhandled-exception handler branch
        /// on this.
        /// </summary>
        private static MainWindow _mainW;
        /// <summary>
        /// Records a "show the window" request that arrived before the main window existed; it is
        /// checked once, right after the window is shown.
        /// </summary>
        private static bool _pokazPoStarcie;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Strony kodowe windows-1250/iso-8859-2 (np. panel promocyjny) — na .NET trzeba je zarejestrować.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // Subscribed before settings are loaded and the window is built, so exceptions from
            // those steps reach the handler, which shuts down while _mainW is still null.
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // Jedna instancja okna: druga próba uruchomienia zgłasza żądanie pokazania istniejącego okna
            // zamiast startować kolejną kopię programu.
            if (!JednaInstancjaOkna.Zajmij())
            {
                // A second instance asks the running one to show itself up to 15 times, 200 ms
                // apart (about 3 s in total), stopping early once PokazIstniejace returns true; it
                // then shuts down either way.
                for (int i = 0; i < 15 && !JednaInstancjaOkna.PokazIstniejace(); i++)
                {
                    Thread.Sleep(200);
                }
                Shutdown();
                return;
            }
            // The callback can fire before _mainW is assigned; in that case it only sets the flag,
            // and the request is replayed after okno.Show().
            JednaInstancjaOkna.Nasluchuj(() =>
            {
                if (_mainW != null)
                    PokazIstniejaceOkno();
                else
                    _pokazPoStarcie = true;
            });

            // Non-null only when a 1.x import happened; that value later triggers both a save and
            // the information box shown over the main window.
            string przeniesionoZ1 = null;
            MainWindow okno;
            try
            {
                UIManager.Wczytaj();

                // Pierwsze uruchomienie → przeniesienie ustawień z wersji 1.x.
                if (UIManager.PierwszeUruchomienie)
                    przeniesionoZ1 = PrzejscieZWersji1.Importuj(UIManager.Ustawienia);
                // Saving happens only after an import, so a first run with nothing to import
                // writes nothing here.
                if (przeniesionoZ1 != null)
                    UIManager.Zapisz();

                // Skipped when loading throws, because control jumps straight to the catch block.
                if (!string.IsNullOrEmpty(UIManager.OstatnieOstrzezenieWczytania))
                    MessageBox.Show(UIManager.OstatnieOstrzezenieWczytania,
                        "Ustawienia przywrócone z kopii zapasowej", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // The failure is only reported; startup continues and the main window is still
                // created.
                MessageBox.Show("Nie udało się wczytać ustawień programu — plik konfiguracji może być uszkodzony.\n\n" +
                                "Program uruchomi się z ustawieniami domyślnymi, ale ZAPIS ustawień będzie zablokowany, " +
                                "żeby nie nadpisać istniejącej konfiguracji pustymi danymi.\n\n" +
                                "Plik: " + UIManager.SciezkaPliku + "\n\n" +
                                "Szczegóły: " + ex.Message,
                                "Błąd wczytywania ustawień", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            LoadingWindow loadingWindow = new LoadingWindow
            {
                textBlockWersja = {Text = "Wersja: " + UstawieniaGlobalne.Wersja}
            };
            // The loading window is shown and forced to render before the MainWindow constructor
            // occupies the UI thread, so it is visible while that runs.
            loadingWindow.Show();
            loadingWindow.Refresh();
            okno = new MainWindow();
            loadingWindow.Close();
            // Set explicitly, because the loading window was created first.
            Current.MainWindow = okno;
            okno.Show();
            _mainW = okno;

            // Replays a show request that arrived from another instance during startup.
            if (_pokazPoStarcie)
                PokazIstniejaceOkno();

            if (przeniesionoZ1 != null)
            {
                // Owned by the main window so the message appears over it rather than behind it.
                MessageBox.Show(okno,
                    "Program przeniósł ustawienia z poprzedniej wersji (1.x): licencję, połączenie z serwerem SQL, " +
                    "podmiot, operatora Sfery i ostatnie filtry. Sprawdź je na ekranie START.\n\n" +
                    "Od wersji 2.0 ustawienia są zapisywane w profilach (jeden profil = jedna firma); zapisane w 1.x " +
                    "dodatkowe klucze licencji trafiły do osobnych profili. Ustawienia wersji 1.x zostały bez zmian.",
                    "Przeniesiono ustawienia z wersji 1.x", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>Pokazuje już działającą instancję programu.</summary>
        private static void PokazIstniejaceOkno()
        {
            // Any exception is swallowed so that a failed show request never reaches the
            // dispatcher's unhandled-exception handler.
            try
            {
                // Show and Activate do not change WindowState, so a minimized window is restored
                // first.
                if (_mainW.WindowState == WindowState.Minimized)
                    _mainW.WindowState = WindowState.Normal;
                _mainW.Show();
                _mainW.Activate();
            }
            catch
            {
                // ignorowane — lepsze nic niż blokowanie UI
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Ostatnia deska ratunku — żaden nieobsłużony wyjątek nie kończy programu bez śladu w logu.
            try
            {
                // Logging runs in its own try, so a failure to write the log cannot stop the
                // message box below.
                new PlikLog(UstawieniaGlobalne.SciezkaLogow, "program").Loguj("Nieobsłużony wyjątek: " + e.Exception?.ToString(), ERodzajInfo.Blad);
            }
            catch { }
            try
            {
                MessageBox.Show("Wystąpił nieoczekiwany błąd programu:\n\n" + e.Exception.Message +
                                "\n\nSzczegóły zapisano w logu (O programie, Katalog logów). Jeśli błąd się powtarza," +
                                " prześlij nam plik logu przez „Zgłoś błąd”.",
                    "Subiekt GT - Towary słabo rotujące", MessageBoxButton.OK, MessageBoxImage.Error);
                // Handled is set only after the message box returns; if showing it throws, the
                // exception stays unhandled.
                e.Handled = true;
            }
            catch { }

            // Błąd przed utworzeniem okna głównego — program jest zamykany.
            if (_mainW == null)
            {
                // Exit code 1 is used when the failure happened before the main window existed,
                // since there is no window left to keep the program running.
                try { Shutdown(1); } catch { }
            }
        }
    }

    public static class FunkcjeUI
    {
        /// <summary>
        /// UseShellExecute lets the shell open the address with its associated application; any
        /// failure is shown as a warning instead of being thrown.
        /// </summary>
        public static void OtworzAdres(string adres)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć:\n" + adres + "\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Invoke blocks until the dispatcher reaches an empty delegate at Render priority, so
        /// earlier queued work at that priority or higher (including painting) runs first; the
        /// BeginInvoke posts a second empty delegate without waiting.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            Action EmptyDelegate = delegate() { };
            uiElement.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, EmptyDelegate);
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, EmptyDelegate);
        }
    }

    /// <summary>
    /// Status pojedynczej licencji — wynik odpytania API. Rozróżnia m.in.: kod licencji nie pasuje vs.
    /// licencja zablokowana.
    /// </summary>
    public class StatusLicencji
    {
        /// <summary>
        /// A fresh instance has every flag false; that is what both check methods return for an
        /// empty or "demo" NIP.
        /// </summary>
        public bool Wazna;            // Znaleziona && KluczPasuje && !Wygasla && !Zablokowana
        public bool Znaleziona;       // ApiZenrilor zwrócił obiekt licencji
        public bool Zablokowana;      // w odpowiedzi API Zablokowana=true
        public bool KluczPasuje;      // pobrana licencja.Klucz == wpisany kod
        public bool Wygasla;          // licencja.WaznaDo < licencja.DataDzis
        public DateTime? WaznaDo;     // data z serwera
        public bool Bezterminowa;     // licencja bezterminowa wg serwera
        public string Powod;          // ZablokowanaPowod z serwera, gdy Zablokowana
        /// <summary>
        /// True only when no licence was obtained and at least one attempt threw; Znaleziona is
        /// then false.
        /// </summary>
        public bool BladPobrania;     // nie udało się pobrać licencji (wyjątek z API), a nie „licencji brak"
        public string BladPobraniaOpis; // treść wyjątku z ApiZenrilor
    }

    /// <summary>Stan obu licencji naraz.</summary>
    public class StanLicencji
    {
        /// <summary>
        /// Both fields stay null when OdswiezStanLicencji returns early in demo mode.
        /// </summary>
        public StatusLicencji Podstawowa; // licencja właściwa dodatku twSlaboRotujace_GT
        public StatusLicencji AllIn;      // licencja allin — odpowiedź PobierzLicencjeAllInGT; Znaleziona wtedy oznacza „funkcja All in włączona"
    }

    public static class UstawieniaGlobalne
    {
        /// <summary>
        /// Sent to the API through Pobierz_DaneDodatku and compared with InfoOWersji[0] in
        /// CzyJestNowszaWersja.
        /// </summary>
        public static string Wersja = "2.0.0";
        /// <summary>
        /// Only the first element is read here, as the newest available version.
        /// </summary>
        public static string[] InfoOWersji;

        /// <summary>
        /// Overwritten, trimmed, by OdswiezStanLicencji; SprawdzPodstawowa reads it, so calling
        /// that method directly uses whatever key the last refresh stored.
        /// </summary>
        public static string PodanyKlucz = "";
        /// <summary>
        /// volatile so other threads read the latest value; it starts true and becomes false only
        /// after a refresh finds a valid licence.
        /// </summary>
        public static volatile bool Demo = true;
        public static string Nip = "demo"; // NIP, na który wystawiona jest licencja
        // Dlaczego Demo — do diagnostyki. Ustawiane w OdswiezStanLicencji razem z Demo.
        public static EPowodDemo PowodDemo = EPowodDemo.BrakKluczaLubNip;
        /// <summary>
        /// Cleared at the start of each refresh and filled only for reasons that carry details.
        /// </summary>
        public static string PowodDemoSzczegoly = ""; // dodatek do treści powodu, np. powód zablokowania licencji z serwera
        // Czy licencja All in jest ważna — ustawiane w OdswiezStanLicencji.
        public static volatile bool AllInclusive = false;
        
        public static readonly string LinkPobierz = "https://www.dodatki-gt.example/moduly/gt/towary_slabo_rotujace.html#pobieranie";
        public static readonly string LinkKup = "https://www.dodatki-gt.example/moduly/gt/towary_slabo_rotujace.html#kup";
        public static readonly string LinkAllInclusive = "https://www.dodatki-gt.example/moduly/gt/all_inclusive.html";
        /// <summary>
        /// Base folder in roaming application data; the per-NIP licence caches and the log folder
        /// sit under it.
        /// </summary>
        public static readonly string FolderUstawienUI = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Zenrilor\\MELRATRA_TOWARY_SLABO_ROTUJACE";
        /// <summary>
        /// Refills the single shared DaneDodatku object on every call and returns that same
        /// instance.
        /// </summary>
        public static ApiNexoDodatki.DaneProgramu Pobierz_DaneDodatku()
        {
            DaneDodatku.Symbol = "twSlaboRotujace_GT";
            DaneDodatku.Wersja = Wersja;
            DaneDodatku.Nazwa = "Subiekt GT - Towary słabo rotujące";
            return DaneDodatku;
        }

        // Klienci API licencji per NIP — każdy z własnym folderem cache <folder ustawień>\Licencje\<NIP>,
        // tworzeni leniwie przy pierwszym użyciu danego NIP-u.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ApiNexoDodatki.ApiZenrilor> _klienciLicencji =
            new System.Collections.Concurrent.ConcurrentDictionary<string, ApiNexoDodatki.ApiZenrilor>();

        /// <summary>
        /// Keeps only the digits, e.g. "PL 123-456-78-90" becomes "1234567890"; a NIP with no
        /// digits maps to "demo", so every such NIP shares one cache folder and one client.
        /// </summary>
        static string KluczKatalogNipu(string nip)
        {
            string cyfry = new string((nip ?? "").Where(char.IsDigit).ToArray());
            return string.IsNullOrEmpty(cyfry) ? "demo" : cyfry;
        }

        /// <summary>Ścieżka cache licencji dla danego NIP-u.</summary>
        public static string SciezkaCacheLicencji(string nip) => System.IO.Path.Combine(FolderUstawienUI, "Licencje", KluczKatalogNipu(nip));

        /// <summary>Klient ApiZenrilor dla danego NIP-u — cache licencji w podfolderze <folder ustawień>\Licencje\<NIP>.</summary>
        public static ApiNexoDodatki.ApiZenrilor ApiDlaNipu(string nip) =>
            _klienciLicencji.GetOrAdd(KluczKatalogNipu(nip), k => new ApiNexoDodatki.ApiZenrilor(System.IO.Path.Combine(FolderUstawienUI, "Licencje", k)));

        /// <summary>Treść komunikatu o trybie DEMO z diagnostyki (PowodDemo + PowodDemoSzczegoly).</summary>
        public static string OpisPowoduDemo()
        {
            // Licencjonowany has no case and falls to default, giving an empty text.
            switch (PowodDemo)
            {
                case EPowodDemo.BladPobrania:
                    return "Nie udało się pobrać danych licencji (problem z połączeniem, firewall/proxy lub serwer licencji chwilowo niedostępny). Program działa w trybie demo — jeżeli posiadasz aktywną licencję, sprawdź status licencji i uruchom ponownie." +
                           (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " Szczegóły: " + PowodDemoSzczegoly);
                case EPowodDemo.BlednyKlucz:
                    return "Wpisany klucz licencyjny nie pasuje do licencji dla podanego NIP (być może to klucz z innego dodatku).";
                case EPowodDemo.Zablokowana:
                    return "Licencja jest zablokowana" + (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " — " + PowodDemoSzczegoly) + ".";
                case EPowodDemo.Wygasla:
                    return "Licencja wygasła" + (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " (ważna do " + PowodDemoSzczegoly + ")") + ".";
                case EPowodDemo.BrakLicencji:
                    return "Nie odnaleziono licencji dla podanego NIP.";
                case EPowodDemo.NiezgodnyNip:
                    return "Licencja jest wystawiona na inny NIP niż podmiot Subiekta GT, z którym program jest połączony" +
                           (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " (" + PowodDemoSzczegoly + ")") + ".";
                case EPowodDemo.BrakKluczaLubNip:
                    return "Nie podano NIP/klucza licencji — tryb demonstracyjny.";
                default:
                    return"";
            }
        }

        /// <summary>Odpytuje API o licencję właściwą dodatku. Odporne na wyjątki.</summary>
        public static StatusLicencji SprawdzPodstawowa(string nip, int proby = 5, int przerwaMs = 3000, bool wymusPobranie = false)
        {
            // Returned unchanged (all false) for an empty or "demo" NIP, or if an unexpected
            // exception escapes.
            var s = new StatusLicencji();
            try
            {
                if (string.IsNullOrWhiteSpace(nip) || nip == "demo")
                    return s;
                var dane = Pobierz_DaneDodatku();
                ApiNexoDodatki.Licencja licencja = null;
                string ostBlad = null;
                // A null result without an exception retries immediately; an exception records its
                // message and waits przerwaMs, except after the last attempt. With the defaults
                // that is at most 5 calls and 4 × 3000 ms = 12 s of waiting.
                for (int i = 0; i < proby; i++)
                {
                    try
                    {
                        licencja = ApiDlaNipu(nip).PobierzLicencjeGT(nip, dane.Symbol, PodanyKlucz, wymusPobranie);
                        if (licencja != null) break;
                    }
                    catch (Exception ex) { ostBlad = ex.Message; if (i < proby - 1) System.Threading.Thread.Sleep(przerwaMs); } // ponowienie przy wyjątku API
                }

                // Brak licencji podstawowej — akceptowana licencja allin, jeżeli jej klucz jest zgodny z wpisanym.
                if (licencja == null)
                {
                    try
                    {
                        var allIn = ApiDlaNipu(nip).PobierzLicencjeAllInGT(nip, wymusPobranie);
                        // The All in licence stands in only if its key, after normalization,
                        // equals the typed key.
                        if (allIn != null && !string.IsNullOrEmpty(allIn.Klucz) && NormalizujKlucz(allIn.Klucz) == NormalizujKlucz(PodanyKlucz))
                        {
                            licencja = allIn;
                            // Cleared so an earlier exception is not reported as a download error
                            // when the All in data did arrive.
                            ostBlad = null; // dane z allin zastępują nieudaną próbę licencji podstawowej
                        }
                    }
                    catch { }
                }

                // The message of the last exception is kept even if a later attempt returned null
                // without throwing.
                if (licencja == null && ostBlad != null)
                {
                    // nie udało się pobrać danych — to NIE „licencji brak"
                    s.BladPobrania = true;
                    s.BladPobraniaOpis = ostBlad;
                }
                // A licence with an empty Klucz is treated the same as no licence.
                if (licencja != null && !string.IsNullOrEmpty(licencja.Klucz))
                {
                    s.Znaleziona = true;
                    s.Zablokowana = licencja.Zablokowana;
                    s.WaznaDo = licencja.WaznaDo;
                    s.Bezterminowa = licencja.CzyBezterminowa;
                    s.Powod = licencja.ZablokowanaPowod;
                    s.KluczPasuje = NormalizujKlucz(licencja.Klucz) == NormalizujKlucz(PodanyKlucz);
                    s.Wygasla = licencja.WaznaDo < licencja.DataDzis;
                    // Valid only when all three conditions hold.
                    if (s.KluczPasuje && !s.Wygasla && !licencja.Zablokowana)
                        s.Wazna = true;
                }
            }
            catch { }
            return s;
        }

        /// <summary>Odpytuje API o licencję allin — „Znaleziona" oznacza, że funkcja All in jest włączona dla podmiotu.</summary>
        public static StatusLicencji SprawdzAllIn(string nip, int proby = 5, int przerwaMs = 3000, bool wymusPobranie = false)
        {
            // Same retry pattern as SprawdzPodstawowa, but the typed key is never compared.
            var s = new StatusLicencji();
            try
            {
                if (string.IsNullOrWhiteSpace(nip) || nip == "demo")
                    return s;
                ApiNexoDodatki.Licencja licencja = null;
                string ostBlad = null;
                for (int i = 0; i < proby; i++)
                {
                    try { licencja = ApiDlaNipu(nip).PobierzLicencjeAllInGT(nip, wymusPobranie); if (licencja != null) break; }
                    catch (Exception ex) { ostBlad = ex.Message; if (i < proby - 1) System.Threading.Thread.Sleep(przerwaMs); } // ponowienie przy wyjątku API
                }
                if (licencja == null && ostBlad != null)
                {
                    s.BladPobrania = true;
                    s.BladPobraniaOpis = ostBlad;
                }
                if (licencja != null && !string.IsNullOrEmpty(licencja.Klucz))
                {
                    s.Znaleziona = true;
                    s.Zablokowana = licencja.Zablokowana;
                    s.WaznaDo = licencja.WaznaDo;
                    s.Bezterminowa = licencja.CzyBezterminowa;
                    s.Powod = licencja.ZablokowanaPowod;
                    // Set to true so callers that check KluczPasuje treat an All in answer as
                    // matching.
                    s.KluczPasuje = true; // odpowiedź PobierzLicencjeAllInGT dotyczy podmiotu — samo jej pojawienie się = funkcja włączona
                    s.Wygasla = licencja.WaznaDo < licencja.DataDzis;
                    if (!s.Wygasla && !licencja.Zablokowana)
                        s.Wazna = true;
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Odczytuje cały stan licencji: sprawdza licencję właściwą dodatku, zgodność NIP-u z podmiotem oraz licencję allin.
        /// Ustawia: UstawieniaGlobalne.Demo, .AllInclusive, .PowodDemo i .PowodDemoSzczegoly.
        /// </summary>
        /// <param name="nipLicencji">NIP, na który wystawiona jest licencja.</param>
        /// <param name="klucz">wpisany klucz licencyjny.</param>
        /// <param name="nipPodmiotu">aktualny NIP otwartego podmiotu — null/puste = bez porównania.</param>
        private static readonly object _blokadaOdswiezania = new object();
        /// <summary>
        /// Exposes the same object that OdswiezStanLicencji locks, so outside code can wait for, or
        /// exclude, a refresh.
        /// </summary>
        public static object BlokadaOdswiezania => _blokadaOdswiezania;

        // Odświeżenia stanu licencji są wykonywane pojedynczo.
        public static StanLicencji OdswiezStanLicencji(string nipLicencji, string klucz, string nipPodmiotu = null,
            int proby = 5, bool wymusPobranie = false)
        {
            // The lock is held through both checks, including their retry sleeps, so a concurrent
            // caller can wait many seconds.
            lock (_blokadaOdswiezania)
            {
                return OdswiezStanLicencjiBezBlokady(nipLicencji, klucz, nipPodmiotu, proby, wymusPobranie);
            }
        }
            

        private static StanLicencji OdswiezStanLicencjiBezBlokady(string nipLicencji, string klucz, string nipPodmiotu,
            int proby, bool wymusPobranie)
        {
            // Nip and PodanyKlucz are stored before any check because SprawdzPodstawowa reads
            // PodanyKlucz from this static field.
            Nip = (nipLicencji ?? "demo").Trim();
            PodanyKlucz = (klucz ?? "").Trim();
            PowodDemoSzczegoly = "";
            var stan = new StanLicencji();

            // For an early return, Podstawowa and AllIn in the result stay null and AllInclusive
            // is forced to false.
            if (string.IsNullOrWhiteSpace(Nip) || Nip == "demo" || string.IsNullOrWhiteSpace(PodanyKlucz) || PodanyKlucz == "demo")
            {
                Demo = true;
                AllInclusive = false;
                PowodDemo = EPowodDemo.BrakKluczaLubNip;
                return stan;
            }


            // 1. Licencja właściwa dodatku.
            var podst = SprawdzPodstawowa(Nip, proby, 3000, wymusPobranie);
            stan.Podstawowa = podst;
            // The else chain decides which reason is reported: download error, then not found,
            // then blocked, then expired, then wrong key. A licence that is both blocked and
            // expired is therefore reported as Zablokowana.
            if (podst.Wazna)
            {
                Demo = false;
                PowodDemo = EPowodDemo.Licencjonowany;
            }
            else
            {
                Demo = true;
                if (podst.BladPobrania)
                {
                    PowodDemo = EPowodDemo.BladPobrania;
                    PowodDemoSzczegoly = podst.BladPobraniaOpis ?? "";
                }
                else if (!podst.Znaleziona) PowodDemo = EPowodDemo.BrakLicencji;
                else if (podst.Zablokowana)
                {
                    PowodDemo = EPowodDemo.Zablokowana;
                    PowodDemoSzczegoly = podst.Powod ?? "";
                }
                else if (podst.Wygasla)
                {
                    PowodDemo = EPowodDemo.Wygasla;
                    // The yyyy-MM-dd date is shown in brackets by the Wygasla text in
                    // OpisPowoduDemo.
                    PowodDemoSzczegoly = podst.WaznaDo.HasValue ? podst.WaznaDo.Value.ToString("yyyy-MM-dd") : "";
                }
                else if (!podst.KluczPasuje) PowodDemo = EPowodDemo.BlednyKlucz;
            }

            // 2. Licencja na inny NIP niż otwarty podmiot Subiekta.
            if (!Demo && !string.IsNullOrWhiteSpace(nipPodmiotu) && !NipZgodny(Nip, nipPodmiotu))
            {
                // Only a licence that was valid is downgraded here; with an empty nipPodmiotu this
                // step is skipped.
                Demo = true;
                PowodDemo = EPowodDemo.NiezgodnyNip;
                PowodDemoSzczegoly = "licencja: " + Nip + ", podmiot: " + nipPodmiotu;
            }


            // 3. Allin — nie wpływa na Demo.
            var allIn = SprawdzAllIn(Nip, proby, 3000, wymusPobranie);
            stan.AllIn = allIn;
            // Taken from the All in check alone, independent of Demo, so it can be true while the
            // program stays in demo mode.
            AllInclusive = allIn.Wazna;

            return stan;
        }

        /// <summary>Skrót: czy licencja dodatku jest ważna dla NIP-a.</summary>
        public static bool CzyWaznaLicencja(string nip) => SprawdzPodstawowa(nip).Wazna;

        /// <summary>Skrót: czy licencja allin jest ważna dla NIP-a.</summary>
        public static bool CzyWaznaLicencjaAllIn(string nip) => SprawdzAllIn(nip).Wazna;

        public static bool CzyJestNowszaWersja()
        {
            if (InfoOWersji == null || InfoOWersji.Length == 0 || string.IsNullOrWhiteSpace(InfoOWersji[0])) return false;
            // Both strings must parse as Version; for example "2.0.1" > "2.0.0" gives true, while
            // an unparsable value gives false.
            return Version.TryParse(Wersja, out var w) && Version.TryParse(InfoOWersji[0], out var nw) && nw > w;
        }

        /// <summary>
        /// Drops spaces and ignores case, e.g. " ab cd-12 " becomes "ABCD-12"; other separators are
        /// kept.
        /// </summary>
        private static string NormalizujKlucz(string k) => (k ?? "").Replace(" ", "").Trim().ToUpperInvariant();

        /// <summary>Porównuje same cyfry NIP-ów (NIP Subiekta bywa z prefiksem typu „PL").</summary>
        public static bool NipZgodny(string a, string b)
        {
            // Only digits are compared, so "PL1234567890" and "123-456-78-90" both reduce to
            // "1234567890".
            Func<string, string> cyfry = s => new string((s ?? "").Where(char.IsDigit).ToArray());
            string ca = cyfry(a), cb = cyfry(b);
            // A side with no digits never matches.
            if (ca.Length == 0 || cb.Length == 0) return false;
            // Besides equality, one digit string ending the other counts as a match, so "7890"
            // matches "1234567890".
            return ca == cb || ca.EndsWith(cb) || cb.EndsWith(ca);
        }


        public const string StatusPolaczono = "Połączono";
        public const string StatusNiepolaczony = "Niepołączony";
        public const string StatusAktywna = "Aktywna";
        public const string StatusNieaktywna = "Nieaktywna";

        public static MainWindow MainWindowRef;
        public static readonly string EnvAppDataFolder = FolderUstawienUI;
        public static readonly string SciezkaLogow = System.IO.Path.Combine(FolderUstawienUI, "logi");
        public static readonly string LinkAnalizyBI = "https://www.dodatki-gt.example/moduly/gt/analizy_bi.html";
        public static readonly string PromoLink = "https://www.dodatki-gt.example/promo_launcher/gt.php?dodatek=twSlaboRotujace_GT";
        /// <summary>
        /// Rooted directly at the settings folder, separate from the per-NIP clients under
        /// Licencje.
        /// </summary>
        public static ApiNexoDodatki.ApiZenrilor ApiZenrilor = new ApiNexoDodatki.ApiZenrilor(FolderUstawienUI);
        public static System.Windows.Media.Brush KolorSukces = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 8, 139, 32));
        public static System.Windows.Media.Brush KolorBlad = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 211, 5, 5));
        public static System.Windows.Media.Brush KolorOstrzezenie = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 241, 147, 9));

        /// <summary>
        /// Shared instance filled on every Pobierz_DaneDodatku call.
        /// </summary>
        private static ApiNexoDodatki.DaneProgramu DaneDodatku = new ApiNexoDodatki.DaneProgramu();
    }
}
