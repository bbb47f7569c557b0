// Stand-in for the host's value-with-units entry control (PrisaDex.WpfControls, assembly WpfControls): a plain
// UserControl. The views set no property of it beyond its name and visibility; the host's control is not rebuilt.
namespace PrisaDex.WpfControls
{
    using System.Windows.Controls;

    public class GenericUnitsEntryControl : UserControl
    {
    }
}
