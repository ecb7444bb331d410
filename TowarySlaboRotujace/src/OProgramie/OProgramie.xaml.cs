/*
 * An "about" panel for the main window. When it loads, it builds the version line and shows the
 * purchase link only in demo mode. Each hyperlink's navigation request goes either to
 * FunkcjeUI.OtworzAdres or to a modal report window. OdswiezWersje is public, so it can be run
 * again after loading. It rebuilds the text from scratch each time, so repeated calls never stack
 * suffixes. Every handler sets e.Handled, which ends the request's routing at this control.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;

namespace TowarySlaboRotujace.OProgramie
{
    /// <summary>
    /// Panel "O programie" (zakładka w oknie głównym).
    /// </summary>
    public partial class OProgramie : UserControl
    {
        public OProgramie()
        {
            InitializeComponent();
            // Settings are read on Loaded rather than in the constructor. Loaded can fire again
            // whenever the control re-enters the visual tree, and that is harmless because the
            // handler only overwrites values.
            this.Loaded += OProgramie_Loaded;
        }

        private void OProgramie_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            OdswiezWersje();
            // Collapsed, unlike Hidden, also releases the link's layout space outside demo mode.
            labelKup.Visibility = UstawieniaGlobalne.Demo ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public void OdswiezWersje()
        {
            runWersja.Text = "Wersja: " + UstawieniaGlobalne.Wersja;
            // The colour is reset before the check, so a later call with no newer version turns a
            // red link green again.
            linkWersja.Foreground = Brushes.DarkGreen;
            if (UstawieniaGlobalne.CzyJestNowszaWersja())
            {
                linkWersja.Foreground = Brushes.DarkRed;
                // Example: Wersja "1.2" with InfoOWersji[0] "1.3" yields "Wersja: 1.2 (jest już
                // 1.3)" in dark red.
                runWersja.Text += " (jest już " + UstawieniaGlobalne.InfoOWersji[0] + ")";
            }
        }

        private void Strona_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FunkcjeUI.OtworzAdres("https://www.zenrilor.example");
            e.Handled = true;
        }

        private void Email_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FunkcjeUI.OtworzAdres("mailto:info@zenrilor.example?subject=W sprawie programu Subiekt GT - Towary słabo rotujące");
            e.Handled = true;
        }

        private void Wersja_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FunkcjeUI.OtworzAdres(UstawieniaGlobalne.LinkPobierz);
            e.Handled = true;
        }

        private void Kup_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FunkcjeUI.OtworzAdres(UstawieniaGlobalne.LinkKup);
            e.Handled = true;
        }

        private void KatalogLogow_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists. Calling it first
                // lets the folder be opened even before any log was written. Path or access errors
                // fall into the catch below.
                System.IO.Directory.CreateDirectory(UstawieniaGlobalne.SciezkaLogow);
                FunkcjeUI.OtworzAdres(UstawieniaGlobalne.SciezkaLogow);
            }
            catch (Exception blad)
            {
                System.Windows.MessageBox.Show("Nie udało się otworzyć katalogu logów:\n\n" + blad.Message, "Błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            // Set after the try/catch, so the request is marked handled whether or not opening
            // succeeded.
            e.Handled = true;
        }

        private void ZglosBlad_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // ShowDialog blocks until the report window closes. Setting Owner keeps it centred
            // over, and in front of, the main window.
            new Okna.ZgloszenieWindow(Okna.ERodzajZgloszenia.Blad, UstawieniaGlobalne.Nip, UstawieniaGlobalne.Pobierz_DaneDodatku()) { Owner = UstawieniaGlobalne.MainWindowRef }.ShowDialog();
            e.Handled = true;
        }

        private void WyslijSugestie_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Same window as the bug report; only the report kind differs.
            new Okna.ZgloszenieWindow(Okna.ERodzajZgloszenia.Sugestia, UstawieniaGlobalne.Nip, UstawieniaGlobalne.Pobierz_DaneDodatku()) { Owner = UstawieniaGlobalne.MainWindowRef }.ShowDialog();
            e.Handled = true;
        }
    }
}
