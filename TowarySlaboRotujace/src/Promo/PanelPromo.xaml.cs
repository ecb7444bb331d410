using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace TowarySlaboRotujace.Promo
{
    /// <summary>
    /// Panel promocyjny w oknie głównym. Treść pobierana jest w tle ze strony promocyjnej, a gdy się
    /// nie uda (brak Internetu, awaria serwera), pokazywany jest panel statyczny z linkami.
    /// </summary>
    public partial class PanelPromo : System.Windows.Controls.UserControl
    {
        private const string SchematAbout = "about";
        private const string ZnacznikOdnosnika = "A";

        /// <summary>
        /// Czas oczekiwania na stronę z serwera, po którym pokazywany jest panel statyczny.
        /// Gdyby tego nie było, panel statyczny mignąłby na ułamek sekundy za każdym razem,
        /// gdy strona jest dostępna.
        /// </summary>
        private const int CzasPustegoPaneluMs = 1500;

        private Task<string> _pobieranie;
        private WebBrowser _przegladarka;

        public PanelPromo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rusza pobieranie strony w tle, z wyprzedzeniem — do czasu, gdy użytkownik faktycznie
        /// zobaczy panel, żeby go nie czekał. Nie dotyka kontrolki, więc mogą ją uruchomić inne wątki.
        /// </summary>
        public void RozpocznijPobieranie(string adres)
        {
            // Exceptions stay in the task and surface at the await in PokazAsync. A second call
            // replaces the pending task.
            _pobieranie = Task.Run(() => PromoPobieracz.PobierzDokument(adres));
        }

        /// <summary>
        /// Zamienia panel statyczny na stronę z serwera, gdy ta nadejdzie. Awaria serwera promocji
        /// nie może naruszać pracy programu — panel po prostu zostaje taki, jaki jest.
        /// </summary>
        public async Task PokazAsync()
        {
            if (_pobieranie == null) { PokazStatyczne(); return; }
            try
            {
                // A reply after 400 ms shows the page directly. After 3 s, the static panel shows
                // from 1500 ms until the page replaces it.
                if (await Task.WhenAny(_pobieranie, Task.Delay(CzasPustegoPaneluMs)) != _pobieranie)
                {
                    panelStatyczny.Visibility = Visibility.Visible;
                }
                // Rethrows any download failure into the catch below. The continuation touches
                // controls, so PokazAsync must be awaited from the UI thread.
                string dokument = await _pobieranie;
                PokazZSerwera(dokument);
            }
            catch (Exception wyjatek)
            {
                Trace.WriteLine("Panel promocyjny - treść z serwera niedostępna: " + wyjatek);
                PokazStatyczne();
            }
        }

        private void PokazZSerwera(string dokument)
        {
            // Each call builds a new browser. Drops, the context menu and shortcuts are disabled,
            // so the page cannot act like a standalone browser.
            _przegladarka = new PromoPrzegladarka();
            _przegladarka.Dock = DockStyle.Fill;
            _przegladarka.TabStop = false;
            _przegladarka.ScriptErrorsSuppressed = true;
            _przegladarka.AllowWebBrowserDrop = false;
            _przegladarka.IsWebBrowserContextMenuEnabled = false;
            _przegladarka.WebBrowserShortcutsEnabled = false;
            _przegladarka.Navigating += Przegladarka_Navigating;
            _przegladarka.NewWindow += Przegladarka_NewWindow;
            hostPrzegladarki.Child = _przegladarka;
            _przegladarka.DocumentText = dokument;
            hostPrzegladarki.Visibility = Visibility.Visible;
            panelStatyczny.Visibility = Visibility.Collapsed;
        }

        private void PokazStatyczne()
        {
            if (_przegladarka != null)
            {
                hostPrzegladarki.Child = null;
                _przegladarka.Dispose();
                _przegladarka = null;
            }
            hostPrzegladarki.Visibility = Visibility.Collapsed;
            panelStatyczny.Visibility = Visibility.Visible;
        }

        // Dokument wpisany przez DocumentText ma adres "about:" — taką nawigację przepuszczamy.
        // Każdy inny adres z ramki głównej trafia do zewnętrznej przeglądarki, nigdy zaś do
        // wbudowanej.
        private void Przegladarka_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Uri.Scheme is always lower case, so the plain comparison suffices.
            if (e.Url.Scheme == SchematAbout) { return; }
            e.Cancel = true;
            // Navigations targeting a named frame are cancelled without opening anything.
            if (string.IsNullOrEmpty(e.TargetFrameName))
            {
                OtworzWPrzegladarceSystemowej(e.Url.AbsoluteUri);
            }
        }

        // Linki otwierające nowe okno (target="_blank") przychodzą jako zdarzenie NewWindow;
        // adres bierzemy z odnośnika, w którym jest aktywny element.
        private void Przegladarka_NewWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            HtmlElement element = _przegladarka.Document == null ? null : _przegladarka.Document.ActiveElement;
            // MSHTML reports tag names in upper case. With no enclosing anchor nothing is opened,
            // but the new window stays cancelled.
            while (element != null && element.TagName != ZnacznikOdnosnika)
            {
                element = element.Parent;
            }
            if (element != null)
            {
                OtworzWPrzegladarceSystemowej(element.GetAttribute("href"));
            }
        }

        private static void OtworzWPrzegladarceSystemowej(string adres)
        {
            Uri uri;
            // Relative addresses and every scheme except http and https are dropped.
            if (!Uri.TryCreate(adres, UriKind.Absolute, out uri)) { return; }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) { return; }
            FunkcjeUI.OtworzAdres(uri.AbsoluteUri);
        }

        private void LinkAllIn_Click(object sender, RoutedEventArgs e)
        {
            FunkcjeUI.OtworzAdres(UstawieniaGlobalne.LinkAllInclusive);
        }

        private void LinkAnalizyBI_Click(object sender, RoutedEventArgs e)
        {
            FunkcjeUI.OtworzAdres(UstawieniaGlobalne.LinkAnalizyBI);
        }
    }

    /// <summary>
    /// Pobieranie strony promocyjnej zwykłym żądaniem GET.
    /// </summary>
    internal static class PromoPobieracz
    {
        private static readonly Regex ZnacznikHead = new Regex("<head(\\s[^>]*)?>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches anywhere in the text, so a "&lt;base" inside a script or comment also suppresses
        /// the injected base.
        /// </summary>
        private static readonly Regex ZnacznikBase = new Regex(@"<base\s", RegexOptions.IgnoreCase);

        private const int LimitCzasuMs = 10000;
        /// <summary>
        /// 512 * 1024 = 524 288 bytes. A body of exactly that size passes, and one byte more is
        /// rejected.
        /// </summary>
        private const int MaksRozmiarBajtow = 512 * 1024;
        private const int RozmiarBufora = 8192;
        private const string TypHtml = "text/html";

        // Znacznik kolejności bajtów może zostać na początku zdekodowanego tekstu — ścinamy go.
        private const char ZnakBom = '\uFEFF';

        // Wbudowana przeglądarka domyślnie renderuje w trybie przestarzałego Internet Explorera;
        // dyrektywa IE=edge włącza najnowszy dostępny tryb.
        private const string TrybDokumentu = "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />";

        public static string PobierzDokument(string adres)
        {
            return PrzygotujDokument(PobierzHtml(adres), adres);
        }

        private static string PobierzHtml(string adres)
        {
            HttpWebRequest zadanie = (HttpWebRequest)WebRequest.Create(adres);
            zadanie.Method = WebRequestMethods.Http.Get;
            zadanie.Timeout = LimitCzasuMs;
            zadanie.ReadWriteTimeout = LimitCzasuMs;
            zadanie.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Redirects are not followed. A 3xx reply comes back as a response rather than an
            // exception and fails the 200-only check below, while error codes throw WebException
            // from GetResponse.
            zadanie.AllowAutoRedirect = false;

            using (HttpWebResponse odpowiedz = (HttpWebResponse)zadanie.GetResponse())
            {
                if (odpowiedz.StatusCode != HttpStatusCode.OK)
                {
                    throw new InvalidDataException("Serwer promocji odpowiedział kodem " + (int)odpowiedz.StatusCode + ".");
                }

                // A missing or malformed Content-Type header makes this constructor throw, which
                // the caller treats as a failed download.
                ContentType typTresci = new ContentType(odpowiedz.ContentType);
                if (!string.Equals(typTresci.MediaType, TypHtml, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Serwer promocji zwrócił treść typu \"" + typTresci.MediaType + "\" zamiast strony HTML.");
                }

                using (Stream strumien = odpowiedz.GetResponseStream())
                {
                    byte[] surowe = CzytajZLimitem(strumien);
                    if (surowe.Length == 0)
                    {
                        throw new InvalidDataException("Serwer promocji zwrócił pustą stronę.");
                    }
                    return UstalKodowanie(typTresci.CharSet).GetString(surowe).TrimStart(ZnakBom);
                }
            }
        }

        private static byte[] CzytajZLimitem(Stream strumien)
        {
            // Bezwzględny limit rozmiaru chroni przed niespodziewanie wielką odpowiedzią, a licznik
            // czasu przed serwerem „zawieszonym" w połowie transmisji, którego samo ReadWriteTimeout
            // nie przerwie.
            Stopwatch czas = Stopwatch.StartNew();
            byte[] bufor = new byte[RozmiarBufora];
            using (MemoryStream wynik = new MemoryStream())
            {
                int odczytano;
                // Size and time are checked only after a read returns, so a single blocked Read is
                // bounded by ReadWriteTimeout alone.
                while ((odczytano = strumien.Read(bufor, 0, bufor.Length)) > 0)
                {
                    wynik.Write(bufor, 0, odczytano);
                    if (wynik.Length > MaksRozmiarBajtow)
                    {
                        throw new InvalidDataException("Strona promocji przekracza " + MaksRozmiarBajtow + " bajtów.");
                    }
                    if (czas.ElapsedMilliseconds > LimitCzasuMs)
                    {
                        throw new TimeoutException("Pobieranie strony promocji trwało dłużej niż " + LimitCzasuMs + " ms.");
                    }
                }
                return wynik.ToArray();
            }
        }

        private static Encoding UstalKodowanie(string nazwa)
        {
            if (string.IsNullOrWhiteSpace(nazwa)) { return Encoding.UTF8; }
            try
            {
                // Quotes and spaces are trimmed, so a header value "\"utf-8\"" still resolves. An
                // unknown name throws ArgumentException and falls back to UTF-8.
                return Encoding.GetEncoding(nazwa.Trim('"', ' '));
            }
            catch (ArgumentException)
            {
                return Encoding.UTF8;
            }
        }

        private static string PrzygotujDokument(string html, string adres)
        {
            string wstrzykiwane = TrybDokumentu;

            // Odnośniki względne (obrazki, style, inne podstrony) zostałyby rozwiązywane względem
            // adresu "about:" dokumentu — dlatego dokument dostaje własną bazę, o ile sam
            // nie deklaruje swojej.
            if (!ZnacznikBase.IsMatch(html))
            {
                // GetLeftPart(Path) drops the query and fragment but keeps the file name. Relative
                // links still resolve against that file's folder.
                string katalogBazowy = new Uri(adres).GetLeftPart(UriPartial.Path);
                wstrzykiwane += "<base href=\"" + WebUtility.HtmlEncode(katalogBazowy) + "\" />";
            }

            Match naglowek = ZnacznikHead.Match(html);
            if (naglowek.Success)
            {
                // Inserted straight after the opening head tag, so the compatibility meta precedes
                // other head content, as the engine requires. Without a head element, the tags are
                // prepended.
                return html.Insert(naglowek.Index + naglowek.Length, wstrzykiwane);
            }
            return wstrzykiwane + html;
        }
    }

    /// <summary>
    /// Wbudowana przeglądarka, która przez właściwość otoczenia (ambient property) podaje kontrolce
    /// własny zestaw ograniczeń pobierania dla wyświetlanej strony.
    /// </summary>
    internal class PromoPrzegladarka : WebBrowser
    {
        /// <summary>
        /// Returned unchanged as the value of the ambient property with dispid
        /// WlasciwoscOgraniczen.
        /// </summary>
        private const int OgraniczeniaPobierania = 0x60009790;
        private const int WlasciwoscOgraniczen = -5512;
        private const string IdentyfikatorIDispatch = "00020400-0000-0000-C000-000000000046";

        private const int WynikOk = 0;
        private const int BrakImplementacji = unchecked((int)0x80004001);
        private const int BrakWlasciwosci = unchecked((int)0x80020003);
        private const int NieznanaNazwa = unchecked((int)0x80020006);

        protected override WebBrowserSiteBase CreateWebBrowserSiteBase()
        {
            // Replaces the default site so the control queries Gospodarz for its ambient
            // properties.
            return new Gospodarz(this);
        }

        protected class Gospodarz : WebBrowserSite, IWlasciwosciOtoczenia, ICustomQueryInterface
        {
            public Gospodarz(WebBrowser przegladarka) : base(przegladarka) { }

            CustomQueryInterfaceResult ICustomQueryInterface.GetInterface(ref Guid iid, out IntPtr ppv)
            {
                ppv = IntPtr.Zero;
                // Only IDispatch is intercepted, and every other interface takes the default
                // route. Mode Ignore keeps this method from being called again for the pointer it
                // builds, which would recurse.
                if (iid != idIDispatch) { return CustomQueryInterfaceResult.NotHandled; }
                ppv = Marshal.GetComInterfaceForObject(this, typeof(IWlasciwosciOtoczenia), CustomQueryInterfaceMode.Ignore);
                return CustomQueryInterfaceResult.Handled;
            }

            int IWlasciwosciOtoczenia.GetTypeInfoCount(out int liczba)
            {
                liczba = 0;
                return WynikOk;
            }

            int IWlasciwosciOtoczenia.GetTypeInfo(int indeks, int jezyk, out IntPtr opisTypu)
            {
                opisTypu = IntPtr.Zero;
                return BrakImplementacji;
            }

            int IWlasciwosciOtoczenia.GetIDsOfNames(ref Guid interfejs, IntPtr nazwy, int liczbaNazw, int jezyk, IntPtr identyfikatory)
            {
                return NieznanaNazwa;
            }

            int IWlasciwosciOtoczenia.Invoke(int wlasciwosc, ref Guid interfejs, int jezyk, short rodzajWywolania, IntPtr argumenty, IntPtr wynik, IntPtr opisBledu, IntPtr bladArgumentu)
            {
                // Every other dispid gets BrakWlasciwosci, so the control keeps its default.
                // Without a result pointer there is nowhere to write.
                if (wlasciwosc != WlasciwoscOgraniczen || wynik == IntPtr.Zero)
                {
                    return BrakWlasciwosci;
                }
                Marshal.GetNativeVariantForObject(OgraniczeniaPobierania, wynik);
                return WynikOk;
            }

            private static readonly Guid idIDispatch = new Guid(IdentyfikatorIDispatch);
        }

        /// <summary>
        /// Declared IUnknown-based under the IDispatch IID, so the four methods must stay in
        /// IDispatch's vtable order. PreserveSig returns HRESULTs instead of throwing.
        /// </summary>
        [ComImport]
        [Guid(IdentyfikatorIDispatch)]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWlasciwosciOtoczenia
        {
            [PreserveSig]
            int GetTypeInfoCount(out int liczba);

            [PreserveSig]
            int GetTypeInfo(int indeks, int jezyk, out IntPtr opisTypu);

            [PreserveSig]
            int GetIDsOfNames(ref Guid interfejs, IntPtr nazwy, int liczbaNazw, int jezyk, IntPtr identyfikatory);

            [PreserveSig]
            int Invoke(int wlasciwosc, ref Guid interfejs, int jezyk, short rodzajWywolania, IntPtr argumenty, IntPtr wynik, IntPtr opisBledu, IntPtr bladArgumentu);
        }
    }
}
