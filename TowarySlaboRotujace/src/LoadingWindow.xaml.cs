using System.Windows;

namespace TowarySlaboRotujace
{
    /// <summary>
    /// Interaction logic for LoadingWindow.xaml
    /// </summary>
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            // Loads the XAML markup; named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
