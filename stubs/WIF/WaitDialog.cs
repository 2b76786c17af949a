// Stand-in for NationalInstruments.WIF.Utils' WaitDialog, which can't be had here: a ChildWindow
// that shows that the page waits for the device.
using System.Windows.Controls;

namespace NationalInstruments.WIF.Utils
{
    public class WaitDialog : ChildWindow
    {
        public WaitDialog()
        {
            Title = "Please wait";
            HasCloseButton = false;
            Content = new ProgressBar { IsIndeterminate = true, Width = 200, Height = 20 };
        }
    }
}
