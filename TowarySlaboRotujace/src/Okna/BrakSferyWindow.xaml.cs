/*
 * Explains to the user why the add-on cannot start when a required component's licence is missing
 * or expired. CzyBladLicencjiSfery is static, so a caller can classify an error message before
 * creating the window. PokazKomunikatSubiekta then places the last line of that message under the
 * explanation. The three link handlers pass fixed addresses to Otworz. Otworz reports a failure in
 * a message box instead of letting it escape the click handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace TowarySlaboRotujace.Okna
{
    /// <summary>
    /// Objaśnienie dla użytkownika, gdy dodatek nie uruchamia się z powodu braku licencji
    /// komponentu Sfera.
    /// </summary>
    public partial class BrakSferyWindow : Window
    {
        public BrakSferyWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Pokazuje — pod właściwym objaśnieniem — ostatni niepusty wiersz oryginalnego komunikatu
        /// Subiekta GT, żeby pomoc techniczna znała dokładną przyczynę.
        /// </summary>
        public void PokazKomunikatSubiekta(string komunikat)
        {
            // Blank input leaves textBlockPowod with whatever text the XAML gave it.
            if (string.IsNullOrWhiteSpace(komunikat)) { return; }

            string tresc = komunikat.Trim();
            // Example: "Błąd\r\n  Licencja wygasła \r\n" is trimmed first, its last '\n' is found,
            // and the tail is trimmed again, leaving "Licencja wygasła". The '\r' before the break
            // stays in the discarded part.
            int ostatniWiersz = tresc.LastIndexOf('\n');
            if (ostatniWiersz >= 0) { tresc = tresc.Substring(ostatniWiersz + 1).Trim(); }
            if (tresc.Length == 0) { return; }

            textBlockPowod.Text = "Subiekt GT: " + tresc;
        }

        /// <summary>
        /// Rozpoznaje komunikat, po którym da się poznać brakującą lub wygasłą licencję komponentu Sfera.
        /// </summary>
        public static bool CzyBladLicencjiSfery(string komunikat)
        {
            if (string.IsNullOrEmpty(komunikat)) { return false; }
            // Matching uses case-insensitive word stems so Polish inflections still match. Both
            // conditions must hold: "LICENCJA SFERY" and "sfera wygasła" match, but a licence
            // error lacking "Sfer" returns false.
            bool dotyczySfery = komunikat.IndexOf("Sfer", StringComparison.OrdinalIgnoreCase) >= 0;
            bool dotyczyLicencji = komunikat.IndexOf("licencj", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   komunikat.IndexOf("wygas", StringComparison.OrdinalIgnoreCase) >= 0;
            return dotyczySfery && dotyczyLicencji;
        }

        private void linkSfera_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Otworz("https://www.insert.com.pl/programy_dla_firm/sprzedaz/sfera_dla_subiekta_gt/opis.html");
            e.Handled = true;
        }

        private void linkLegitSoft_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Otworz("https://legitsoft.pl/pl/rozszerzenia-funkcjonalne/80--sfera-dla-subiekta-gt-dodatek-do-systemu-sprzedazy-licencja-na-pierwsze-stanowisko-.html");
            e.Handled = true;
        }

        private void linkSferaFilmik_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Otworz("https://www.youtube.com/watch?v=CWBVb37cvqM");
            e.Handled = true;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static void Otworz(string url)
        {
            try
            {
                // Shell execution hands the URL to whatever handler the system registers for its
                // scheme, typically the default web browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception blad)
            {
                System.Windows.MessageBox.Show("Nie udało się otworzyć strony:\n\n" + blad.Message, "Błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
