using System.Windows;

namespace BridaVan
{
    /// <summary>
    /// Starts the updater: StartupUri in App.xaml opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
