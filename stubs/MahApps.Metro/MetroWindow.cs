// Stand-in for the MahApps.Metro window library, which is not served here. MetroWindow is a plain
// WPF window: the manager keeps its layout and behaviour, without the Metro styling.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
