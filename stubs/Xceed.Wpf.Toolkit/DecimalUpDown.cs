// Stand-in for Xceed.Wpf.Toolkit, the Extended WPF Toolkit (NuGet does not serve it): DecimalUpDown under the
// toolkit's XAML namespace, as a text box for a decimal value (bound through its text).
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class DecimalUpDown : TextBox
    {
    }
}
