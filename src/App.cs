/*
 * Main hands the XAML runtime a factory for App, whose launch handler fills the current window
 * with a page and then activates it.
 */
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;

namespace bluerx2
{
    sealed class App : Application
    {
        static void Main()
        {
            Application.Start((p) => new App());
        }

        //  put a new MainPage in the window.
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            Window.Current.Content = new MainPage();
            Window.Current.Activate();
        }
    }
}
