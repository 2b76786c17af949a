using System;
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Security.Authentication.Client;

namespace JallaVik
{
    /// <summary>
    /// The Silverlight application: it shows JallaVikPage in a Frame, as the host navigates to it,
    /// so that the page's OnNavigatedTo runs. Like the host, it first logs in the user that the
    /// init params name ("user", and "password", empty when absent).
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
            Action show = delegate { frame.Navigate(new Uri("/JallaVikPage.xaml", UriKind.Relative)); };

            // The page is shown once the log-in is done, whatever its outcome, so that its first
            // UpdateView runs after AuthDB's init has set DB.
            string user, password;
            if (e.InitParams.TryGetValue("user", out user))
            {
                e.InitParams.TryGetValue("password", out password);
                NIAuthenticator.Instance.LoginCompleted += delegate { frame.Dispatcher.BeginInvoke(show); };
                NIAuthenticator.Instance.LoginAsync(user, password ?? "");
            }
            else
            {
                show();
            }
        }
    }
}
