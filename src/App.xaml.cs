using System.Windows;

namespace stream
{
    /// <summary>
    /// The start of FlashUpdate: App.xaml opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
