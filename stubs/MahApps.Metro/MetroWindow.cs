// Stand-in for the MahApps.Metro window package, which this build can't get: the configuration
// form derives from MetroWindow and its XAML names the controls namespace. It is a plain Window.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
}
