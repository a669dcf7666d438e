/*
 * Starts the editor: with a .ydh path on the command line (a file opened from the desktop) the
 * main window opens that script, otherwise a new one.
 */
using System.Windows;

namespace Y_Daihon
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow win = e.Args.Length > 0 ? new MainWindow(e.Args[0]) : new MainWindow();
            win.Show();
        }
    }
}
