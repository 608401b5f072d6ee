using System.Windows;

namespace Mesa2_GNSS_Driver_Options
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Creates the main window, which checks the device and reads the
        /// group policy state itself, shows it and brings it to the foreground.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow window = new MainWindow();
            window.Show();
            window.BringToForeground();
        }
    }
}
