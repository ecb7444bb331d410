/*
 * A modal prompt showing a question and a pre-filled, fully selected answer, which typing replaces
 * at once.
 */
using System.Windows;

namespace TowarySlaboRotujace.Okna
{
    /// <summary>
    /// Okno modalne z pytaniem, jednym polem odpowiedzi i przyciskami OK/Anuluj.
    /// </summary>
    public partial class WprowadzTekstWindow : Window
    {
        /// <summary>
        /// Stays null unless OK was clicked, so read it only after ShowDialog returns true.
        /// </summary>
        public string Odpowiedz { get; private set; }

        public WprowadzTekstWindow(string pytanie, string domyslnaOdpowiedz = "")
        {
            InitializeComponent();
            labelPytanie.Text = pytanie;
            textBoxOdpowiedz.Text = domyslnaOdpowiedz;
            textBoxOdpowiedz.Focus();
            textBoxOdpowiedz.SelectAll();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Odpowiedz = textBoxOdpowiedz.Text;
            // Assigning DialogResult closes the window and becomes ShowDialog's return value.
            DialogResult = true;
        }

        private void BtnAnuluj_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
