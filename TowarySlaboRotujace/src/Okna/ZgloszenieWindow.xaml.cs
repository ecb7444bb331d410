/*
 * Collects a suggestion or bug report in a dialog and sends it through the shared API object held
 * in UstawieniaGlobalne. The constructor stores the report kind, the nip value and the program
 * data, then sets the captions to match the kind. The send handler reads the form, passes
 * everything to WyslijSugestie and reports a true result, a false result or an exception in a
 * message box. Only a true result closes the window, so after a failure the user can retry without
 * retyping.
 */
using ApiNexoDodatki;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TowarySlaboRotujace.Okna
{
    public partial class ZgloszenieWindow : Window
    {
        private readonly ERodzajZgloszenia rodzaj;
        private readonly string nip;
        private readonly DaneProgramu daneProgramu;
        public ZgloszenieWindow(ERodzajZgloszenia rodzaj, string nip, DaneProgramu daneProgramu)
        {
            InitializeComponent();
            this.rodzaj = rodzaj;
            this.nip = nip;
            this.daneProgramu = daneProgramu;
            // Any kind other than Sugestia gets the bug-report captions, so a new enum value would
            // be shown as a bug report.
            if (rodzaj == ERodzajZgloszenia.Sugestia)
            {
                Title = "Zgłoś sugestię";
                labelTytul.Content = "ZGŁOŚ SUGESTIĘ";
            }
            else
            {
                Title = "Zgłoś błąd";
                labelTytul.Content = "ZGŁOŚ BŁĄD";
            }
            // Preselecting the first category means SelectedItem is normally set when the report
            // is sent.
            comboBoxKategoria.SelectedIndex = 0;
        }

        private void buttonAnuluj_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void buttonWyslij_Click(object sender, RoutedEventArgs e)
        {
            // Only an exactly empty message is rejected; text made only of spaces passes this
            // check and is sent.
            if (textBoxWiadomosc.Text != "")
            {
                try
                {
                    string kategoria = "";
                    // The as-cast yields null when nothing is selected or the item is not a
                    // ComboBoxItem, and kategoria then stays empty.
                    ComboBoxItem wybranaKategoria = comboBoxKategoria.SelectedItem as ComboBoxItem;
                    if (wybranaKategoria != null)
                    {
                        kategoria = wybranaKategoria.Content.ToString();
                    }

                    // The kind is sent as a Polish text label, chosen by the same test as the
                    // captions in the constructor.
                    string rodzajStr = rodzaj == ERodzajZgloszenia.Sugestia ? "Sugestia" : "Błąd";
                    // Email and phone are sent as typed, possibly empty. A false result and a
                    // thrown exception show different messages, and neither closes the window.
                    if (UstawieniaGlobalne.ApiZenrilor.WyslijSugestie(textBoxWiadomosc.Text, daneProgramu.Wersja, daneProgramu.Symbol, kategoria, nip, textBoxEmail.Text, textBoxTelefon.Text, rodzajStr))
                    {
                        MessageBox.Show("Wygląda na to, że wiadomość została wysłana poprawnie.\n\nDziękujemy za zgłoszenie!", "Wysłano", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        Close();
                    }
                    else
                    {
                        MessageBox.Show("Niestety nie udało się wysłać zgłoszenia :(\n\nSpróbuj ponownie, a jeżeli nadal będzie pojawiał się błąd, to prosimy o wysłanie sugestii na nasz adres mailowy: kontakt@wsparcie.example.", "Nie wysłano", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception exception)
                {
                    // The exception text is shown to the user and the form stays open for another
                    // attempt.
                    MessageBox.Show("Wystąpił błąd przy wysyłaniu:\n" + exception.Message + "\n\nSpróbuj ponownie, a jeżeli nadal będzie pojawiał się błąd, to prosimy o wysłanie sugestii na nasz adres mailowy: kontakt@wsparcie.example.", "Nie wysłano", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("Chyba zapomniałeś wpisać treść :)", "Nie wysłano", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
