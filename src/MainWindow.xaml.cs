/*
 * The main window; InitializeComponent builds its layout from the XAML markup.
 */
using System.Windows;

namespace ECUFlasher
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
