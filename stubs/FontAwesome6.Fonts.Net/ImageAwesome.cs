// Stand-in for the FontAwesome6 WPF icon package, which this build can't get: the configuration
// form's status bar holds an ImageAwesome. It is a plain Image that shows whatever Source it is given.
using System.Windows.Controls;

namespace FontAwesome6.Fonts;

public class ImageAwesome : Image
{
}
