// Stand-in for the host's NationalInstruments.DynamicNavigation library, which can't be had here:
// DynamicPage, the Silverlight Page that the host navigates to.
using System.Windows.Controls;

namespace DynamicNavigation
{
    public class DynamicPage : Page
    {
    }
}
