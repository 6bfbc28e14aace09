/*
 * Lets derived controls reach the shared App; null if Application.Current is no App.
 */
using System.Windows;
using System.Windows.Controls;

namespace ECUFlasher
{
    public class BaseUserControl : UserControl
    {
        public App App => Application.Current as App;
    }
}
