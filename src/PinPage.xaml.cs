/*
 * Page asking for the PIN: it shows the prompt and an example, and OK either tells that the PIN
 * does not fit the pattern or hands it to MainWindow and releases lockObject, which the UI thread
 * entered in ShowPasswordDialog.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace chwin
{
    /// <summary>
    /// PinPage.xaml の相互作用ロジック
    /// </summary>
    public partial class PinPage : Page
    {
        private readonly string pattern;

        public PinPage(string targetName, string placeHolder, string pattern)
        {
            InitializeComponent();
            this.targetName.Text = targetName;
            this.placeHolder.Text = placeHolder;
            this.pattern = pattern;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Regex.IsMatch(pinBox.Password, pattern))
            {
                errorMessage.Text = "暗証番号の形式が正しくありません。";
                return;
            }
            var window = (MainWindow)Application.Current.MainWindow;
            window.pwd = pinBox.Password;
            okButton.IsEnabled = false;
            Monitor.Exit(window.lockObject);
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).cancelButton_Click(sender, e);
        }
    }
}
