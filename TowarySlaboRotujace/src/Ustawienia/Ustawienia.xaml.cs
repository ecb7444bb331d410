using System.Windows.Controls;

namespace TowarySlaboRotujace.Ustawienia
{
    /// <summary>
    /// Logika interakcji dla Ustawienia.xaml
    /// </summary>
    public partial class Ustawienia : UserControl
    {
        public Ustawienia()
        {
            InitializeComponent();
        }

        // Koordynator: deleguje do kart zapisujących własną część modelu.
        public void PrzeladujZProfilu()
        {
            // Does nothing when the general tab view is null; no other tab is reloaded here.
            Ustawienia_OgolneView?.PrzeladujZProfilu();
        }

        public void ZapiszDoModelu()
        {
            Ustawienia_OgolneView?.ZapiszDoModelu();
        }
    }
}
