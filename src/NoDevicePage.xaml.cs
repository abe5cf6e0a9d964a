/*
 * Page telling that no card reader was found; its button releases lockObject, which the UI thread
 * entered in ShowNoDevicePage, and RespondMessage then answers with the reader error.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace chwin
{
    /// <summary>
    /// NoDevicePage.xaml の相互作用ロジック
    /// </summary>
    public partial class NoDevicePage : Page
    {
        public NoDevicePage()
        {
            InitializeComponent();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            okButton.IsEnabled = false;
            Monitor.Exit(((MainWindow)Application.Current.MainWindow).lockObject);
        }
    }
}
