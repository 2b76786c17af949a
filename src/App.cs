using System;
using System.Windows;
using System.Windows.Controls;

namespace JallaVik
{
    /// <summary>
    /// The Silverlight application: it shows JallaVikPage in a Frame, as the host navigates to it,
    /// so that the page's OnNavigatedTo runs.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// The device's host and port, and its host alone; JallaVikPage sets them.
        /// </summary>
        public static string ServerIP;
        public static string ServerIPNoPort;

        public App()
        {
            Startup += App_Startup;
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            Frame frame = new Frame();
            RootVisual = frame;
            frame.Navigate(new Uri("/JallaVikPage.xaml", UriKind.Relative));
        }
    }
}
