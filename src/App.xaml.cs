/*
 * The application; App.xaml opens MainWindow at start.
 */
using System.Windows;

namespace chwin
{
    public partial class App : Application
    {
    }
}
