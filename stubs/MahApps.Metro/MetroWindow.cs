// Stand-in for MahApps.Metro, which is not served: MetroWindow, the one type the program uses,
// as a plain WPF Window, under MahApps' XAML namespace.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
