using System.Windows;

namespace BraroTia
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Loads the XAML; named elements are null until it has run.
            InitializeComponent();
        }
    }
}
