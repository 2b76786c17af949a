// Stand-in for Silverlight's System.Windows.Controls.ItemsControl, which IAuthDB's Bind*List take,
// for the test build only: the item source alone.
using System.Collections;

namespace System.Windows.Controls
{
    public class ItemsControl
    {
        public IEnumerable ItemsSource { get; set; }
    }
}
